/// <summary>Listens for paired phones on the home Wi-Fi and hands their requests to PhoneCommands.</summary>
static class Phone
{
    public static Action<Action> Ui;
    public static Func<string, double, string, bool> Command;
    public static Func<string, (string json, string song)> State;
    public static Func<string> Info;
    public static Func<string, string> ClipPath;
    public static Func<string, string> Thumb;

    public static bool RuleOk() => false;
    public static void Start() { }
}
