// The host stand-in's command line, written for this project: the lines a session reads (see stubs/README.md, "The host's input").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Civil3DApi.Hosting
{
    // Commands and their answers come from one reader, like a script file. Strings sent with
    // SendStringToExecute wait until the current command ends and are read before the reader.
    internal static class HostInput
    {
        public const string CancelAnswer = "*Cancel*";

        private static TextReader _reader = TextReader.Null;
        private static readonly Queue<string> _queued = new Queue<string>();
        private static readonly List<string> _sentDuringCommand = new List<string>();

        public static void Attach(TextReader reader)
        {
            _reader = reader;
            _queued.Clear();
            _sentDuringCommand.Clear();
        }

        public static void Send(string text)
        {
            _sentDuringCommand.AddRange(Tokens(text));
        }

        // Answers typed on the command's own line are read before anything else.
        public static void ReadNext(string text)
        {
            var rest = Tokens(text).Concat(_queued).ToList();
            _queued.Clear();
            foreach (var token in rest) _queued.Enqueue(token);
        }

        // A space or a newline ends a command name or an answer; the last one only ends the string.
        private static IEnumerable<string> Tokens(string text)
        {
            if (string.IsNullOrEmpty(text)) return Enumerable.Empty<string>();
            if (text.EndsWith(" ") || text.EndsWith("\n")) text = text.Substring(0, text.Length - 1);
            // ESC cancels whatever prompt reads it.
            return text.Replace("\r", string.Empty).Split(' ', '\n').Select(token => token == "\u001b" ? CancelAnswer : token);
        }

        // Called when a command ends: what it sent becomes the next input.
        public static void ReleaseSent()
        {
            foreach (var token in _sentDuringCommand) _queued.Enqueue(token);
            _sentDuringCommand.Clear();
        }

        public static bool HasQueued => _queued.Count > 0;

        // The next line, or null at the end of input.
        public static string ReadLine()
        {
            if (_queued.Count > 0) return _queued.Dequeue();
            var line = _reader.ReadLine();
            return line?.TrimEnd('\r');
        }

        // Reads a prompt's answer and echoes the prompt with it, as a command line shows them.
        public static string Answer(string prompt)
        {
            var line = ReadLine();
            WriteLine((prompt ?? string.Empty).Trim('\n', ' ') + " " + (line ?? CancelAnswer));
            return line;
        }

        private static bool _midLine;

        // Editor messages start their own lines with "\n"; a line already begun is ended first.
        public static void Write(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (!_midLine && text[0] == '\n') text = text.Substring(1);
            Console.Write(text);
            if (text.Length > 0) _midLine = text[text.Length - 1] != '\n';
        }

        public static void WriteLine(string line)
        {
            if (_midLine) Console.WriteLine();
            Console.WriteLine(line);
            _midLine = false;
        }
    }
}
