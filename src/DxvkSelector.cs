using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SilkroadLauncher
{
    /// <summary>
    /// DXVK'yu (Vulkan -> DirectX) acip kapatan secici. Bu PC-bazli bir karar:
    /// her makinede sonuc farkli olabilir, bu yuzden launcher her acilista
    /// DXVK'yu ayri bir test surecinde deniyor.
    ///
    /// Test basariliysa d3d9_dxvk.dll, d3d9.dll olarak kopyalaniyor. Basarisizsa
    /// kopya (DXVK ise) siliniyor. dxvk_kapali.txt varsa DXVK hic denenmiyor.
    ///
    /// Fail-safe: test asili/hata cikartirsa DXVK kapatiliyor, oyun normal enginle acilir.
    /// </summary>
    public static class DxvkSelector
    {
        public const string TEST_ARG = "--dxvk-test";
        private const string DXVK_FILE = "d3d9_dxvk.dll";
        private const string TARGET_FILE = "d3d9.dll";
        private const string DISABLE_FILE = "dxvk_kapali.txt";
        private const string LOG_FILE = "dxvk_secim.log";
        private const string CONF_FILE = "dxvk.conf";

        // Varsayilan dxvk.conf (dosya yoksa yazilir; var ise hic dokunulmaz):
        // 16x anizotrop filtre = yakin zoomda doku uzaklasinca bulaniklasmaz.
        private const string CONF_DEFAULT =
            "# Orbis Saga - DXVK (launcher yazdi; silinirse yeniden yazar, degistirirseniz dokunmaz)\r\n" +
            "# FPS gostergesi icin: dxvk.hud = fps\r\n" +
            "\r\n" +
            "# 16x doku filtresi\r\n" +
            "d3d9.samplerAnisotropy = 16\r\n";

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate nint Direct3DCreate9Fn(uint sdkVersion);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ComCallFn(nint self); // ikisi de stdcall: thiscall'da ECX kaymasi onlenir

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint LoadLibraryW(string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern nint GetProcAddress(nint hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        [DllImport("kernel32.dll")]
        private static extern uint SetErrorMode(uint uMode);

        private static string Dir => AppDomain.CurrentDomain.BaseDirectory;

        // ------------------------------------------------------------------
        // TEST MODU: ayri surec olarak calisir (--dxvk-test)
        // cikis kodu: 1 = DXVK en az bir ekran karti buldu, 5 = bulamadi, 2-4/6 = hata
        // ------------------------------------------------------------------
        public static int RunTest()
        {
            try
            {
                // Acilis hatalarin "eksik DLL" diyalog kutusu test programini bloke etmesin
                SetErrorMode(0x0001 | 0x0002 | 0x8000);
                string dxvkPath = Path.Combine(Dir, DXVK_FILE);
                nint lib = LoadLibraryW(dxvkPath);
                if (lib == 0) return 2;

                nint createPtr = GetProcAddress(lib, "Direct3DCreate9");
                if (createPtr == 0) return 3;

                var create = Marshal.GetDelegateForFunctionPointer<Direct3DCreate9Fn>(createPtr);
                // The delegate's parameter is the SDK version. A null interface pointer is
                // reported as code 4.
                nint d3d = create(32u);
                if (d3d == 0) return 4;

                // IDirect3D9 vtable: 0 QueryInterface, 1 AddRef, 2 Release, 4 GetAdapterCount
                nint d3dVtbl = Marshal.ReadIntPtr(d3d);
                // The slot index is multiplied by the pointer size. In a 64-bit process,
                // GetAdapterCount is read at byte 32 and Release at byte 16.
                nint adapterCountPtr = Marshal.ReadIntPtr(d3dVtbl, 4 * IntPtr.Size);
                nint relPtr = Marshal.ReadIntPtr(d3dVtbl, 2 * IntPtr.Size);
                var getAdapterCount = Marshal.GetDelegateForFunctionPointer<ComCallFn>(adapterCountPtr);
                var release = Marshal.GetDelegateForFunctionPointer<ComCallFn>(relPtr);

                uint adapters = getAdapterCount(d3d);
                // The count is read before Release, so the interface is not used after being
                // released.
                release(d3d);
                return adapters > 0 ? 1 : 5;
            }
            catch
            {
                return 6;
            }
        }

        // ------------------------------------------------------------------
        // UYGULAMA: launcher acilisinda bir kez
        // ------------------------------------------------------------------
        public static void Apply()
        {
            var log = new StringBuilder();
            log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            try
            {
                string dxvkPath = Path.Combine(Dir, DXVK_FILE);
                string activePath = Path.Combine(Dir, TARGET_FILE);
                // This is computed once, before any file changes. Finish uses it to decide whether
                // the current d3d9.dll may be replaced or deleted.
                bool activeIsDxvk = File.Exists(activePath) && IsDxvk(activePath);

                // A d3d9.dll without the DXVK marker is left alone and no test is run. It may be
                // another wrapper or the system copy, so it is never overwritten or deleted.
                if (File.Exists(activePath) && !activeIsDxvk)
                {
                    log.AppendLine("d3d9.dll DXVK degil, dokunulmadi");
                    return;
                }
                // Even when the source DLL is missing, Finish still removes an active DXVK copy.
                if (!File.Exists(dxvkPath))
                {
                    log.AppendLine("d3d9_dxvk.dll yok");
                    Finish(false, dxvkPath, activePath, activeIsDxvk, log);
                    return;
                }
                if (File.Exists(Path.Combine(Dir, DISABLE_FILE)))
                {
                    log.AppendLine("dxvk_kapali.txt var, DXVK kapali");
                    // Acik kaldiysa kapat (normal enginle oyna)
                    Finish(false, dxvkPath, activePath, activeIsDxvk, log);
                    return;
                }

                // Test ayri surecte: DXVK yuklenirken donsa ya da cokse bile launcher saglikli kalir
                int result = RunChildTest();
                log.AppendLine("test sonucu " + result);

                // Only exit code 1 turns DXVK on. A timeout (-1), load or create errors (2-4, 6)
                // and zero adapters (5) all turn it off.
                bool enable = result == 1;
                Finish(enable, dxvkPath, activePath, activeIsDxvk, log);
            }
            catch (Exception ex)
            {
                log.AppendLine("hata: " + ex.Message);
            }
            finally
            {
                // Each run replaces the previous log. If writing fails, the failure is ignored and
                // startup is not stopped.
                try { File.WriteAllText(Path.Combine(Dir, LOG_FILE), log.ToString()); }
                catch { /* best effort */ }
            }
        }

        private static void Finish(bool enable, string dxvkPath, string activePath, bool activeIsDxvk, StringBuilder log)
        {
            if (enable)
            {
                // Yeni dosyaysa ustune yaz; zaten dogru dosyaysa (eski surum/bayat) yenisiyle degistir
                if (!activeIsDxvk || !SameFile(dxvkPath, activePath))
                    File.Copy(dxvkPath, activePath, overwrite: true);

                // dxvk.conf: HUD acik/d3d9 ayari gibi ince ayarlar icin. Yoksa yazilir;
                // varsa hic dokunulmaz.
                string confPath = Path.Combine(Dir, CONF_FILE);
                // An existing dxvk.conf is never overwritten, so user edits survive. It is only
                // written when DXVK is enabled.
                if (!File.Exists(confPath))
                {
                    File.WriteAllText(confPath, CONF_DEFAULT);
                    log.AppendLine("dxvk.conf yazildi");
                }
                log.AppendLine("DXVK ACIK");
            }
            else
            {
                // Only a copy carrying the DXVK marker is deleted. The d3d9_dxvk.dll source stays,
                // so a later run can enable DXVK again.
                if (activeIsDxvk) File.Delete(activePath);
                log.AppendLine("DXVK KAPALI");
            }
        }

        private static int RunChildTest()
        {
            var psi = new ProcessStartInfo
            {
                FileName = Process.GetCurrentProcess().MainModule!.FileName,
                Arguments = TEST_ARG,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Dir
            };
            // Olmece olasi DXVK gunluk/goruntusu kullaniciya gorunmesin
            psi.Environment["DXVK_LOG_LEVEL"] = "none";
            psi.Environment["DXVK_HUD"] = ""; // test surecinde fps sayaci cizilmesin

            using var p = Process.Start(psi)!;
            // A child that hangs while loading DXVK is killed after 15 seconds. The -1 result then
            // counts as a failure and disables DXVK.
            if (!p.WaitForExit(15000))
            {
                try { p.Kill(); } catch { }
                return -1;
            }
            return p.ExitCode;
        }

        // Dosyanin icinde DXVK izi var mi (surum bagimsiz; "DXVK_x.y.z" dizesini ariyor)
        private static bool IsDxvk(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            byte[] mark = Encoding.ASCII.GetBytes("DXVK_");
            // If the file is shorter than the 5-byte marker, the loop never runs and the result is
            // false.
            for (int i = 0; i <= bytes.Length - mark.Length; i++)
            {
                int j = 0;
                while (j < mark.Length && bytes[i + j] == mark[j]) j++;
                if (j == mark.Length) return true;
            }
            return false;
        }

        // Hizli boyut + icerik karsilastirmasi (dosyalar kucuk, tamami okunur)
        private static bool SameFile(string a, string b)
        {
            var fa = new FileInfo(a);
            var fb = new FileInfo(b);
            if (fa.Length != fb.Length) return false;
            byte[] ba = File.ReadAllBytes(a);
            byte[] bb = File.ReadAllBytes(b);
            // The lengths are already known to be equal, so indexing bb is in range. Two empty
            // files compare as the same.
            for (int i = 0; i < ba.Length; i++)
                if (ba[i] != bb[i]) return false;
            return true;
        }
    }
}
