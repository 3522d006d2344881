using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Lyra.Core
{
    /// <summary>
    /// One local-model exchange, appended under Lyra's home <c>Mind/desktop/local_chat.jsonl</c>.
    /// </summary>
    public sealed record ChatLine(string At, string Role, string Model, string Text);

    /// <summary>Local-only (optional) lightweight record.</summary>
    public sealed class LocalChatLog
    {
        private readonly string file;

        /// <param name="dataHome">Lyra's home (Mind/desktop is created if absent).</param>
        public LocalChatLog(string dataHome)
        {
            var dir = Path.Combine(dataHome, "Mind", "desktop");
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "local_chat.jsonl");
        }

        public void Append(ChatLine line) =>
            File.AppendAllText(file, JsonSerializer.Serialize(line) + "\n", Encoding.UTF8);

        /// <summary>The last <paramref name="n"/> lines, oldest first.</summary>
        public List<ChatLine> Recent(int n)
        {
            if (!File.Exists(file)) return new List<ChatLine>();
            return File.ReadAllLines(file, Encoding.UTF8)
                .Where(l => l.Trim().Length > 0)
                .Select(l => JsonSerializer.Deserialize<ChatLine>(l))
                .Where(l => l != null)
                .Reverse()
                .Take(n)
                .Reverse()
                .ToList()!;
        }
    }
}
