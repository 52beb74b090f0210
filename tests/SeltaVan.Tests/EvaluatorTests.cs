/*
 * Checks how the endpoint evaluator judges single interrogation literals: files by wildcard, size,
 * age and digest, folders, registry keys and values, the OS version, running processes, and
 * malformed input. Each check runs one literal through its own begin, evaluate and end pass and
 * reads only the boolean result. The literals are aimed at real files in fresh temp folders, a
 * fresh registry key under the current user, and the current process.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SeltaVan.Tests
{
    public class EvaluatorTests
    {
        /// <summary>
        /// Wraps one literal in a complete pass on a new evaluator, so nothing from an earlier
        /// check carries over; the id can stay fixed because each pass holds only this literal.
        /// </summary>
        private static bool Eval(string key, string values)
        {
            var evaluator = new Evaluator(true);
            evaluator.EvaluateBegin();
            bool result = evaluator.Evaluate(new Interrogation_Literal { id = "1", key = key, values = values }).result;
            evaluator.EvaluateEnd();
            return result;
        }

        private static string NewFolder()
        {
            // A random name under the temp folder keeps each test's files apart from the others'.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void FileWildcardAndSize()
        {
            string dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "app-1.txt"), "hello");
            string pattern = Path.Combine(dir, "app-*.txt");
            // The values are the pattern, then an operator and a size in bytes: "hello" is 5
            // bytes, so >=5 and !=4 hold and >5 does not. A pattern that matches no file fails.
            Assert.True(Eval("FILE", pattern + ",>=,5"));
            Assert.False(Eval("file", pattern + ",>,5"));
            Assert.True(Eval("FILE", pattern + ",!=,4"));
            Assert.False(Eval("FILE", Path.Combine(dir, "other-*.txt")));
        }

        [Fact]
        public void FileRelativeDateHoldsForEveryMatch()
        {
            string dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.log"), "new");
            File.WriteAllText(Path.Combine(dir, "b.log"), "old");
            File.SetLastWriteTimeUtc(Path.Combine(dir, "a.log"), DateTime.UtcNow);
            File.SetLastWriteTimeUtc(Path.Combine(dir, "b.log"), DateTime.UtcNow.AddDays(-30));
            // "more than 7 days old": only b.log passes, whichever file is checked first.
            Assert.True(Eval("FILE", Path.Combine(dir, "*.log") + ",,,>,,7d"));
            // Once b.log is fresh too, no match is older than 7 days, so the same literal now
            // fails.
            File.SetLastWriteTimeUtc(Path.Combine(dir, "b.log"), DateTime.UtcNow);
            Assert.False(Eval("FILE", Path.Combine(dir, "*.log") + ",,,>,,7d"));
        }

        [Fact]
        public void FileHashes()
        {
            string dir = NewFolder();
            string file = Path.Combine(dir, "h.bin");
            File.WriteAllText(file, "abc");
            // The eighth comma field holds the expected digest of the file's content. Digests of
            // 32 and of 40 hex digits both pass, in either letter case, and a digest that differs
            // from the content's fails.
            Assert.True(Eval("FILE", file + ",,,,,,,900150983CD24FB0D6963F7D28E17F72"));
            Assert.True(Eval("FILE", file + ",,,,,,,a9993e364706816aba3e25717850c26c9cd0d89d"));
            Assert.False(Eval("FILE", file + ",,,,,,,00000000000000000000000000000000"));
        }

        [Fact]
        public void DirectoryMustBeAFolder()
        {
            string dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "f"), "");
            // A path that exists only as a file fails, because this key needs a folder.
            Assert.True(Eval("DIRECTORY", dir));
            Assert.False(Eval("DIRECTORY", Path.Combine(dir, "f")));
        }

        [Fact]
        public void RegistryKeyValueAndData()
        {
            string sub = @"Software\SeltaVanTests\" + Path.GetRandomFileName();
            using (var key = Registry.CurrentUser.CreateSubKey(sub))
            {
                key.SetValue("Level", 5, RegistryValueKind.DWord);
                key.SetValue("Name", "gateway-east", RegistryValueKind.String);
            }
            string path = @"HKEY_CURRENT_USER\" + sub;
            // The values are key path, value name (wildcards allowed), data and operator. The
            // DWORD 5 meets >= against data written in hex (0x3) but not against 6. String data
            // matches a wildcard, and != turns that match into a failure. A missing subkey fails,
            // and so does a bare hive name.
            Assert.True(Eval("REGISTRY", path));
            Assert.True(Eval("REGISTRY", path + ",Lev*"));
            Assert.True(Eval("REGISTRY", path + ",Level,0x3,>="));
            Assert.False(Eval("REGISTRY", path + ",Level,6,>="));
            Assert.True(Eval("REGISTRY", path + ",Name,gateway-*"));
            Assert.False(Eval("REGISTRY", path + ",Name,gateway-*,!="));
            Assert.False(Eval("REGISTRY", path + @"\Missing"));
            Assert.False(Eval("REGISTRY", "HKEY_CURRENT_USER"));
        }

        [Fact]
        public void OSVersionOperators()
        {
            int major = Environment.OSVersion.Version.Major;
            Assert.True(Eval("OSVERSION", ">=," + major));
            Assert.False(Eval("OSVERSION", "<," + major));
            // The checks use the running system's own major version. For example, 10 gives ">=,10"
            // (true), "<,10" (false) and "!=,11.0" (true).
            Assert.True(Eval("OSVERSION", "!=," + (major + 1) + ".0"));
        }

        [Fact]
        public void ProcessByName()
        {
            string name = Process.GetCurrentProcess().ProcessName;
            // This passes although the current process's name has no folder and no .exe, so the
            // folder and extension in the literal do not stop the match.
            Assert.True(Eval("PROCESS", "/usr/bin/" + name + ".exe"));
            Assert.False(Eval("PROCESS", Path.GetRandomFileName()));
        }

        [Fact]
        public void UnknownOrMalformedLiteralsFailWithoutStoppingThePass()
        {
            // Each bad literal yields false instead of throwing, which would fail the test: an
            // unknown key, a numeric key, PFW with bad values, a size that is not a number, and a
            // certificate field that is not a boolean.
            Assert.False(Eval("NOSUCHKEY", "x"));
            Assert.False(Eval("999", "x"));
            Assert.False(Eval("PFW", "x"));
            Assert.False(Eval("FILE", "/tmp/*,>,notanumber"));
            Assert.False(Eval("CERTIFICATE", "notabool,false,,"));
        }
    }
}
