/*
 * Declares the shared enumerations for message delivery status, client connection state and user
 * roles.
 */
namespace Messenger.Desktop.Contracts;

public enum MessageStatus
{
    Sent,
    Delivered,
    Read
}

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    ServerUnavailable,
    ConnectionLost
}

public enum UserRole
{
    User,
    Administrator,
    Auditor
}
