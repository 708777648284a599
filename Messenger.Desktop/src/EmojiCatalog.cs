/*
 * Builds a fixed, ordered emoji list once, in the static constructor, from space-separated glyph
 * strings grouped under Russian category names with shared search keywords. Each item derives its
 * asset name from its glyph and its PNG path from the application base directory. EmojiPickerRow
 * holds one row of items for the picker.
 */
using System.IO;
namespace Messenger.Desktop;
public sealed record EmojiItem(string Glyph,string Category,string Search){
    public string AssetName=>TwemojiAssets.AssetName(Glyph);
    public string ImagePath=>Path.Combine(AppContext.BaseDirectory,"Assets","Twemoji",AssetName+".png");
}
public sealed record EmojiPickerRow(IReadOnlyList<EmojiItem> Items);
public static class EmojiCatalog {
    /// <summary>
    /// Splitting on spaces keeps multi-code-point glyphs whole, such as a symbol followed by U+FE0F
    /// or a two-letter flag. Each item's search text is the group's keywords plus the glyph itself,
    /// so the glyph can match its own search.
    /// </summary>
    static IEnumerable<EmojiItem> Group(string category,string search,string glyphs)=>glyphs.Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(x=>new EmojiItem(x,category,search+" "+x));
    public static IReadOnlyList<EmojiItem> All { get; }
    static EmojiCatalog() {
        var items=new List<EmojiItem>();
        items.AddRange(Group("Люди","смайлики люди лицо эмоции улыбка смех грусть","😀 😃 😄 😁 😆 😅 😂 🤣 😊 😇 🙂 🙃 😉 😌 😍 🥰 😘 😋 😛 😝 😜 🤪 🤨 🧐 🤓 😎 🤩 🥳 😏 😒 😞 😔 😟 😕 🙁 ☹\uFE0F 😣 😖 😫 😩 🥺 😢 😭 😤 😠 😡 🤬 🤯 😳 🥵 🥶 😱 😨 😰 😥 😓 🤗 🤔 🤭 🤫 🤥 😶 😐 😑"));
        items.AddRange(Group("Жесты","руки жесты привет спасибо лайк","👍 👎 👌 🤌 ✌\uFE0F 🤞 🤟 🤘 🤙 👈 👉 👆 👇 ☝\uFE0F 👋 🤚 🖐\uFE0F ✋ 🖖 👏 🙌 👐 🤲 🙏 ✍\uFE0F 💪 🤝"));
        items.AddRange(Group("Животные","животные природа собака кошка","🐶 🐱 🐭 🐹 🐰 🦊 🐻 🐼 🐨 🐯 🦁 🐮 🐷 🐸 🐵 🐔 🐧 🐦 🦄 🐝 🦋 🌸 🌻 🌞 🌙 ⭐"));
        items.AddRange(Group("Еда","еда напитки кофе праздник","🍏 🍎 🍐 🍊 🍋 🍌 🍉 🍇 🍓 🫐 🍒 🍑 🥭 🍍 🥝 🍅 🥑 🍕 🍔 🍟 🌭 🍿 🍰 🎂 🍪 ☕ 🍵 🥤"));
        items.AddRange(Group("Активности","спорт игры музыка праздник","⚽ 🏀 🏈 ⚾ 🎾 🏐 🎱 🏓 🏸 🥅 🎮 🎲 🎯 🎸 🎹 🎤 🎧 🎉 🎊 🏆 🥇"));
        items.AddRange(Group("Путешествия","транспорт путешествия погода","🚗 🚕 🚌 🚎 🏎\uFE0F 🚓 🚑 🚒 🚚 🚲 ✈\uFE0F 🚀 🚁 🚂 🏠 🏢 🏥 🏫 🌍 🌎 🌏 ☀\uFE0F 🌧\uFE0F ❄\uFE0F"));
        items.AddRange(Group("Предметы","предметы работа офис телефон","⌚ 📱 💻 ⌨\uFE0F 🖥\uFE0F 🖨\uFE0F 📷 📹 💡 📚 📎 📌 ✏\uFE0F 📝 💼 🔒 🔑 🔔 🎁 🛠\uFE0F"));
        items.AddRange(Group("Символы","символы сердце отметка вопрос","❤\uFE0F 🧡 💛 💚 💙 💜 🖤 🤍 💔 ❣\uFE0F 💕 💯 ✅ ❌ ❓ ❗ ⚠\uFE0F ➕ ➖ ✔\uFE0F ☑\uFE0F 🔴 🟢 🔵"));
        items.AddRange(Group("Флаги","флаги страны","🇰🇿 🇷🇺 🇺🇿 🇰🇬 🇹🇯 🇹🇲 🇦🇿 🇹🇷 🇨🇳 🇺🇸 🇬🇧 🇩🇪 🇫🇷 🇮🇹 🇯🇵 🇰🇷"));
        // The order of All follows the AddRange calls above, category by category.
        All=[.. items];
    }
}
