using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text;
using WindowsAccessControl;
using Xunit;

namespace EditRegistKey.Tests
{
    public class ProgramTests : IDisposable
    {
        private static readonly RegistryKey[] roots = { Registry.ClassesRoot, Registry.CurrentUser, Registry.LocalMachine, Registry.Users, Registry.CurrentConfig };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh GUID suffix and
        /// cannot see another test's keys.
        /// </summary>
        private readonly string subKeyPath = @"Software\EditRegistKeyTest" + Guid.NewGuid().ToString("N");
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        static ProgramTests()
        {
            AccessControlStandIn.Install();
        }

        public void Dispose()
        {
            // Passing false means a root the test never wrote to is skipped without an exception.
            foreach (var root in roots) root.DeleteSubKeyTree(subKeyPath, false);
            Directory.Delete(folder, true);
        }

        private string Entry(RootKey rootKey, string values)
        {
            // Backslashes are doubled for JSON escaping, so Software\EditRegistKeyTest… is written
            // as Software\\EditRegistKeyTest…; the enum member name becomes the RootKey string.
            return "{\"RootKey\":\"" + rootKey + "\",\"SubKeyPath\":\"" + subKeyPath.Replace(@"\", @"\\") + "\",\"Values\":[" + values + "]}";
        }

        private string AllRoots(string values)
        {
            // Builds one entry per RootKey member with identical values; passing "" gives each
            // entry an empty Values array.
            return "[" + string.Join(",", Enum.GetValues(typeof(RootKey)).Cast<RootKey>().Select(rootKey => Entry(rootKey, values))) + "]";
        }

        private string Write(string json)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json");
            // Because the file is written as Shift_JIS, the Japanese value only round-trips if the
            // program decodes it with that same encoding.
            File.WriteAllText(path, json, Encoding.GetEncoding("Shift_JIS"));
            return path;
        }

        private static string[] Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main receives the argument array as its single parameter; the finally block
                // restores the console even when the invoked code throws.
                typeof(RootKey).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            // Empty lines are dropped, so a run that prints nothing returns an empty array.
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private object Read(RegistryKey root, string name)
        {
            using (var regKey = root.OpenSubKey(subKeyPath)) return regKey.GetValue(name);
        }

        [Fact]
        public void DefinitionsAreAppliedUnderEveryRoot()
        {
            Run(Write(AllRoots("{\"Key\":\"Name\",\"Value\":\"日本語の値\"}")));

            foreach (var root in roots) Assert.Equal("日本語の値", Read(root, "Name"));
        }

        [Fact]
        public void GuidMarkerIsReplacedOnceAndKeptOnRerun()
        {
            string path = Write("[" + Entry(RootKey.HKEY_CURRENT_USER, "{\"Key\":\"Id\",\"Value\":\"{GUID}\"},{\"Key\":\"Tagged\",\"Value\":\"id-{GUID}\"}") + "]");

            // The first run must replace {GUID} with a GUID, both as a whole value and inside
            // text; Substring(3) skips the "id-" prefix.
            Run(path);
            var id = (string)Read(Registry.CurrentUser, "Id");
            var tagged = (string)Read(Registry.CurrentUser, "Tagged");
            Assert.True(Guid.TryParse(id, out _));
            Assert.StartsWith("id-", tagged);
            Assert.True(Guid.TryParse(tagged.Substring(3), out _));

            // Running the same file again must leave both generated values unchanged.
            Run(path);
            Assert.Equal(id, Read(Registry.CurrentUser, "Id"));
            Assert.Equal(tagged, Read(Registry.CurrentUser, "Tagged"));
        }

        [Fact]
        public void IntegersAreDWordAndTextIsString()
        {
            // 42 fits in Int32, so it is stored as DWord; 5000000000 exceeds 2147483647, so it is
            // stored as QWord; the quoted "42" stays a string.
            Run(Write("[" + Entry(RootKey.HKEY_CURRENT_USER, "{\"Key\":\"Count\",\"Value\":42},{\"Key\":\"Big\",\"Value\":5000000000},{\"Key\":\"Text\",\"Value\":\"42\"}") + "]"));

            using (var regKey = Registry.CurrentUser.OpenSubKey(subKeyPath))
            {
                Assert.Equal(RegistryValueKind.DWord, regKey.GetValueKind("Count"));
                Assert.Equal(42, regKey.GetValue("Count"));
                Assert.Equal(RegistryValueKind.QWord, regKey.GetValueKind("Big"));
                Assert.Equal(5000000000L, regKey.GetValue("Big"));
                Assert.Equal(RegistryValueKind.String, regKey.GetValueKind("Text"));
            }
        }

        [Fact]
        public void AccessRulesFollowTheRoot()
        {
            var lines = Run(Write(AllRoots("")));

            // These are SDDL ACEs that grant KEY_ALL_ACCESS (KA) to Builtin Users (BU),
            // Authenticated Users (AU) or Everyone (WD).
            string users = " D:(A;;KA;;;BU)", authenticatedUsers = " D:(A;;KA;;;AU)", everyone = " D:(A;;KA;;;WD)";
            Func<RegistryKey, string> key = root => root.Name + @"\" + subKeyPath;
            var expected = new[]
            {
                key(Registry.ClassesRoot) + authenticatedUsers, key(Registry.ClassesRoot) + users,
                key(Registry.CurrentUser) + users, key(Registry.CurrentUser) + authenticatedUsers,
                key(Registry.LocalMachine) + everyone,
                key(Registry.Users) + users, key(Registry.Users) + authenticatedUsers,
                key(Registry.CurrentConfig) + users, key(Registry.CurrentConfig) + authenticatedUsers,
            };
            // Order is compared exactly, but case is ignored for the hive names.
            Assert.Equal(expected, lines, StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void NothingIsWrittenForWrongArgumentsOrFile()
        {
            string valid = Write("[" + Entry(RootKey.HKEY_CURRENT_USER, "{\"Key\":\"Name\",\"Value\":\"x\"}") + "]");

            // Environment.ExitCode is process-wide and outlives each Run, so it is reset before
            // each check.
            Environment.ExitCode = 0;
            Assert.Empty(Run());
            Assert.Empty(Run(valid, valid));
            Assert.Equal(0, Environment.ExitCode);
            Assert.Empty(Run(Path.Combine(folder, "missing.json")));
            Assert.Equal(1, Environment.ExitCode);
            Environment.ExitCode = 0;
            Assert.Empty(Run(Write("not json")));
            Assert.Equal(1, Environment.ExitCode);
            Environment.ExitCode = 0;
            // None of the failed runs may have created the subkey.
            Assert.Null(Registry.CurrentUser.OpenSubKey(subKeyPath));
        }
    }
}
