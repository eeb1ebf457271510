/*
 * Runs one hosted game per test in a fresh working folder, with Console.Out captured into a
 * buffer. Type sends lines to the host and returns only the text they produced. Dispose stops the
 * host and restores the console. Parallel runs are disabled because the console and the working
 * directory are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DecorativePet.Tests
{
    internal sealed class Session : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// Kept so Dispose can put back the console that was active before this session.
        /// </summary>
        private readonly TextWriter _console = Console.Out;

        public Session(string language = "English", string folder = null)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("pet").FullName;
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(_output);
            Host = new Host("Player", language);
            Host.Start(new[] { Path.Combine(AppContext.BaseDirectory, "DecorativePet.dll") });
        }

        public string Folder { get; }
        public Host Host { get; }

        public string Output
        {
            get { return _output.ToString(); }
        }

        public string Type(params string[] lines)
        {
            // Only text written after this offset is returned. If 40 characters were already
            // captured, Substring(40) gives just this call's output.
            int start = _output.GetStringBuilder().Length;
            foreach (string line in lines) Host.Type(line);
            return _output.ToString().Substring(start);
        }

        public static T[] All<T>(string name) where T : Component
        {
            return GameObject.Live.Where(o => o.name == name).Select(o => o.GetComponent<T>()).ToArray();
        }

        public static string Zdo(Component component, string key)
        {
            // Pet fields are stored in the ZDO under a fixed prefix, and an empty string is passed
            // as GetString's fallback when the key is unset.
            return component.gameObject.GetComponent<ZNetView>().GetZDO().GetString("ua.jallerix.decorativepet." + key, "");
        }

        public void Dispose()
        {
            Host.Stop();
            Console.SetOut(_console);
        }
    }
}
