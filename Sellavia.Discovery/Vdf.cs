/*
 * Parses text made of keys paired with string values or brace-delimited blocks into a tree of
 * Nodes. Parse runs ReadBlock from position 0, and pos is shared by reference so each call resumes
 * where the last stopped.
 */
using Microsoft.Win32;

namespace Sellavia.Discovery;

internal static class Vdf
{
    public static Node Parse(string text)
    {
        var pos = 0;
        return ReadBlock(text, ref pos);
    }

    private static Node ReadBlock(string s, ref int pos)
    {
        var node = new Node();
        while (true)
        {
            var key = NextToken(s, ref pos);
            // A closing brace ends the current block; end of text ends every open block, so
            // truncated input still yields what was read.
            if (key is null || key == "}") return node;
            var value = NextToken(s, ref pos);
            if (value is null) return node;
            // A repeated key overwrites the earlier value or child.
            if (value == "{") node.Children[key] = ReadBlock(s, ref pos);
            else node.Values[key] = value;
        }
    }

    private static string? NextToken(string s, ref int pos)
    {
        while (pos < s.Length)
        {
            var c = s[pos];
            if (char.IsWhiteSpace(c)) { pos++; continue; }
            if (c == '/' && pos + 1 < s.Length && s[pos + 1] == '/')
            {
                while (pos < s.Length && s[pos] != '\n') pos++;
                continue;
            }
            if (c is '{' or '}') { pos++; return c.ToString(); }
            if (c == '"') return ReadQuoted(s, ref pos);
            var start = pos;
            while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] is not ('{' or '}')) pos++;
            return s[start..pos];
        }
        return null;
    }

    private static string ReadQuoted(string s, ref int pos)
    {
        pos++; // opening quote
        var sb = new System.Text.StringBuilder();
        while (pos < s.Length && s[pos] != '"')
        {
            // A backslash makes the next character literal: \" gives a quote, \n a plain n.
            if (s[pos] == '\\' && pos + 1 < s.Length) pos++;
            sb.Append(s[pos++]);
        }
        pos++; // closing quote
        return sb.ToString();
    }

    public sealed class Node
    {
        /// <summary>
        /// Lookups ignore case; Get and Child return null for missing keys.
        /// </summary>
        public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Node> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string? Get(string key) => Values.GetValueOrDefault(key);
        public Node? Child(string key) => Children.GetValueOrDefault(key);
    }
}
