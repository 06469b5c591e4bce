using System.Windows;

/// <summary>
/// The in-program check behind --selftest: the big cover has to land centred on the small one,
/// on the inner side of the bar, on every edge and in both reading directions.
/// </summary>
static class SelfTest
{
    public static int Run()
    {
        // The run changes the edge and the language; the user's file must never see either.
        Prefs.ReadOnly = true;
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Resources.MergedDictionaries.Add(
            (ResourceDictionary)System.Windows.Application.LoadComponent(new Uri("/GlassDock;component/Theme.xaml", UriKind.Relative)));
        int failed = 0;
        foreach (var language in new[] { "en", "he" })
            foreach (var edge in new[] { "Bottom", "Top", "Left", "Right" })
            {
                bool ok = Bar.CoverSpotOk(edge, language);
                if (!ok) failed++;
                Console.WriteLine($"{(ok ? "ok  " : "FAIL")} cover on the {edge} edge, {language}");
            }
        return failed == 0 ? 0 : 1;
    }
}
