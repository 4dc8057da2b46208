namespace SilkroadLauncher
{
    public static class Program
    {
        // Launcher acilisi: --dxvk-test ile test modu (cikis kodu = sonuc), yoksa DXVK secimi
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == DxvkSelector.TEST_ARG)
                return DxvkSelector.RunTest();
            DxvkSelector.Apply();
            return 0;
        }
    }
}
