using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FE3HAccess.Game
{
    // Keys starting with an underscore (_comment, _notes) are notes for whoever edits the layout file. They stay in
    // the file but are dropped before its text is used.
    internal static class LayoutNotes
    {
        /// <summary>
        /// The text is read as JSON that may hold comments and trailing commas. Notes are removed
        /// and the rest comes back compact, with non-ASCII characters left unescaped. Input that is
        /// exactly "null" gives an empty string.
        /// </summary>
        internal static string Strip(string json)
        {
            var doc = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            Remove(doc);

            return doc?.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "";
        }

        private static void Remove(JsonNode? node)
        {
            if (node is JsonObject o)
            {
                // The keys are copied to a list first, because removing from the object while
                // enumerating it would throw.
                foreach (string k in o.Select(p => p.Key).Where(k => k.StartsWith('_')).ToList()) o.Remove(k);
                // This runs after the removal, so nested objects are cleaned too, but only those
                // under keys that survived.
                foreach ((_, JsonNode? v) in o) Remove(v);
            }
            else if (node is JsonArray a) foreach (JsonNode? v in a) Remove(v);
        }
    }
}
