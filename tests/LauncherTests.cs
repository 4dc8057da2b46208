/*
 * Runs the built launcher as its own process inside a fresh temporary game folder and checks the
 * exit code, the files it leaves behind and the log it writes. The constructor copies the launcher
 * and the two libraries into place. Each test then adds or changes files such as d3d9.dll,
 * dxvk.conf or dxvk_kapali.txt, calls Launch, and compares the folder and dxvk_secim.log with what
 * it expects. Dispose removes the folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SilkroadLauncher.Tests
{
    /// <summary>
    /// Each test lays its own game folder with the launcher and the stand-ins, and starts the
    /// launcher's executable there, as a user does.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test case, so every case gets its own folder.
        /// </summary>
        private readonly string game = Directory.CreateTempSubdirectory("game").FullName;

        public LauncherTests()
        {
            // These files must sit beside the test assembly, or File.Copy throws and the case
            // fails before it runs.
            foreach (string file in new[] { "Launcher", "Launcher.dll", "Launcher.runtimeconfig.json", "kernel32.dll.so", "d3d9_dxvk.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(game, file));
        }

        /// <summary>
        /// The recursive delete also removes what the launcher wrote, such as the log and
        /// dxvk.conf.
        /// </summary>
        public void Dispose() => Directory.Delete(game, true);

        private string InGame(string file) => Path.Combine(game, file);

        private string Log => File.ReadAllText(InGame("dxvk_secim.log"));

        private int Launch(string? arg = null, string? adapters = null)
        {
            var psi = new ProcessStartInfo(InGame("Launcher")) { WorkingDirectory = game };
            if (arg != null) psi.ArgumentList.Add(arg);
            // Removing the inherited value means only the value passed in this call reaches the
            // launcher.
            psi.Environment.Remove("DXVK_STUB_ADAPTERS");
            if (adapters != null) psi.Environment["DXVK_STUB_ADAPTERS"] = adapters;
            using var p = Process.Start(psi)!;
            // A launcher that hangs fails here after 60 seconds instead of blocking the test run.
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }

        [Theory]
        [InlineData(null, null, 1)]
        [InlineData(null, "0", 5)]
        [InlineData("text", null, 2)]
        [InlineData("library", null, 3)]
        public void TestModeExitCodeTellsTheResult(string? dxvk, string? adapters, int expected)
        {
            // A text file in place of d3d9_dxvk.dll yields exit code 2, while a real library
            // copied over it yields 3.
            if (dxvk == "text") File.WriteAllText(InGame("d3d9_dxvk.dll"), "not a library");
            if (dxvk == "library") File.Copy(InGame("kernel32.dll.so"), InGame("d3d9_dxvk.dll"), true);

            Assert.Equal(expected, Launch(DxvkSelector.TEST_ARG, adapters));
        }

        [Theory]
        [InlineData(false, null)]
        [InlineData(true, null)]
        [InlineData(false, "dxvk.hud = fps\n")]
        public void StartTurnsDxvkOn(bool olderCopy, string? oldConf)
        {
            if (olderCopy)
            {
                // An older DXVK: the same length and marker, another last byte
                byte[] older = File.ReadAllBytes(InGame("d3d9_dxvk.dll"));
                // Flipping the lowest bit keeps the length and marker and changes only the final
                // byte.
                older[^1] ^= 1;
                File.WriteAllBytes(InGame("d3d9.dll"), older);
            }
            if (oldConf != null) File.WriteAllText(InGame("dxvk.conf"), oldConf);

            Assert.Equal(0, Launch());

            // A byte-for-byte match shows the older copy was replaced.
            Assert.Equal(File.ReadAllBytes(InGame("d3d9_dxvk.dll")), File.ReadAllBytes(InGame("d3d9.dll")));
            string conf = File.ReadAllText(InGame("dxvk.conf"));
            // An existing dxvk.conf must come back unchanged.
            if (oldConf != null) Assert.Equal(oldConf, conf);
            else Assert.Contains("d3d9.samplerAnisotropy = 16", conf);
            Assert.Contains("test sonucu 1", Log);
            Assert.EndsWith("DXVK ACIK", Log.TrimEnd());
        }

        [Theory]
        [InlineData("no adapter", "test sonucu 5")]
        [InlineData("switched off", null)]
        [InlineData("no source", null)]
        public void StartTurnsDxvkOffAndRemovesTheCopy(string why, string? testResult)
        {
            File.Copy(InGame("d3d9_dxvk.dll"), InGame("d3d9.dll"));
            if (why == "switched off") File.WriteAllText(InGame("dxvk_kapali.txt"), "");
            if (why == "no source") File.Delete(InGame("d3d9_dxvk.dll"));

            // Only the "0" adapter case runs the test, and the log shows it.
            Assert.Equal(0, Launch(adapters: why == "no adapter" ? "0" : null));

            Assert.False(File.Exists(InGame("d3d9.dll")));
            Assert.Equal(why != "no source", File.Exists(InGame("d3d9_dxvk.dll")));
            if (testResult != null) Assert.Contains(testResult, Log);
            else Assert.DoesNotContain("test sonucu", Log);
            Assert.EndsWith("DXVK KAPALI", Log.TrimEnd());
        }

        [Fact]
        public void StartLeavesAForeignD3d9Alone()
        {
            // Content that differs from the DXVK file must survive the launch.
            File.WriteAllText(InGame("d3d9.dll"), "another wrapper");

            Assert.Equal(0, Launch());

            Assert.Equal("another wrapper", File.ReadAllText(InGame("d3d9.dll")));
            Assert.DoesNotContain("test sonucu", Log);
            Assert.Contains("dokunulmadi", Log);
        }
    }
}
