/*
 * Translates English UI text into Hebrew when the user's chosen language is Hebrew, and otherwise
 * returns the English unchanged. The current language is read from Prefs.Current each time a
 * member is used, so a language change takes effect on the next lookup and nothing needs
 * resetting. The Hebrew dictionary is keyed by the exact English string. T looks up one string, T
 * over a sequence maps each item through that same lookup, and F translates a format template
 * before filling in its values. Flow gives the matching WPF layout direction, so callers can
 * switch both the wording and the layout from one setting.
 */
using System.Linq;

/// <summary>
/// Holds no mutable state of its own beyond the Hebrew dictionary. Every result depends on
/// Prefs.Current at the moment of the call, so anything built while English was active keeps its
/// English text until the caller asks again.
/// </summary>
internal static class L
{
    /// <summary>
    /// True only when the stored language is exactly "he", compared with ordinal, case-sensitive
    /// string equality. "HE", "he-IL" or a null language all count as not Hebrew, so the text stays
    /// English. Because this is a property with no backing field, it rereads Prefs.Current on every
    /// access.
    /// </summary>
    public static bool He => Prefs.Current.Language == "he";
    /// <summary>
    /// Meant for the FlowDirection of WPF windows and controls, so Hebrew layouts mirror right to
    /// left. It re-evaluates He on each read. If the language changes while a window is open, that
    /// window keeps its old direction until this is read and assigned again.
    /// </summary>
    public static System.Windows.FlowDirection Flow => He
        ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

    /// <summary>
    /// Returns the Hebrew value only when all three tests pass: the input is not null, the language
    /// is Hebrew, and the exact English key is in the table. In every other case it returns the
    /// input itself. An unlisted string, or one that differs only in case, falls back to English
    /// and never throws. For example, with Hebrew on, T("Exit") returns the dictionary's Exit
    /// entry, while T("exit") returns "exit". A null input comes back as null; the ! only silences
    /// the nullable warning, so a caller passing null gets null back.
    /// </summary>
    public static string T(string? en) => en != null && He && Hebrew.TryGetValue(en, out var h) ? h : en!;
    /// <summary>
    /// Translates the template first and formats it afterwards, so the key must be the English
    /// template with its placeholders. Format a string first and the result would never match a
    /// key. Example: F("Speed {0}", 12) gives "Speed 12" in English. In Hebrew, T swaps in the
    /// Hebrew "Speed {0}" template and 12 is then placed at its {0}. The values are inserted as
    /// they are, not translated, so a caller wanting a translated argument must pass it through T
    /// itself. A template whose placeholders ask for more values than supplied makes string.Format
    /// throw a FormatException, and so does a malformed brace.
    /// </summary>
    public static string F(string en, params object[] values) => string.Format(T(en), values);
    /// <summary>
    /// Applies the single-string T to each item in order and copies the results into a new array,
    /// so the language is fixed at the moment of the call. The method group binds to T(string?),
    /// because a single string is not an IEnumerable&lt;string&gt;. Items with no entry stay in
    /// English in their place. An empty input gives an empty array, and a null list throws from
    /// Select.
    /// </summary>
    public static string[] T(System.Collections.Generic.IEnumerable<string> list) => list.Select(T).ToArray();

    // Brand and technical names that stay as-is in both languages
    public static readonly string[] Names =
        { "GlassDock", "Windows", "Spotify", "Discord", "NVIDIA", "Steam", "YouTube", "Firefox", "Chrome",
          "Edge", "Brave", "Opera", "VLC", "Apple", "Music", "Microsoft", "Store", "AdGuard", "DNS", "Wi-Fi",
          "Instant", "Replay", "InPrivate", "Alt", "Ctrl", "Shift", "Pause", "Scroll", "Lock", "F12",
          "Esc", "CPU", "GPU", "VRAM", "Keybinds", "Toggle", "Mute", "Deafen", "Borderless", "Windowed",
          "Fullscreen", "zip", "youtube.com", "PC", "Videos", "Twitch", "English", "GitHub", "sample-dev",
          "xyz", "block", "HDR", "DirectX", "CS2", "DPI", "GTA", "VI", "Cyberpunk", "Counter-Strike", "Minecraft",
          "Vivaldi", "MB", "KB", "GB", "Paint", "Container", "Nvcontainer", "crash", "log", "APPDATA",
          "temp.sh", "temp", "sh", "Android", "https", "GlassDock-phone", "apk", "Bluetooth", "HyperX", "Logitech", "Razer", "USB" };

    /// <summary>
    /// Maps exact English UI text to Hebrew, grouped by the comments into settings, apps, look,
    /// update, guide, tooltips, messages and phone sections. Lookups use the default ordinal,
    /// case-sensitive comparer, so a key must match the caller's literal character for character.
    /// That includes spaces, such as the double space in "Or search all apps  (double-click to
    /// add)", and punctuation like "..." or a trailing period. Keys holding {0} or {1} are
    /// templates used through F, and each Hebrew value keeps the same placeholder numbers so the
    /// values land in the right spot. The initializer assigns through the indexer, so a repeated
    /// key would silently keep its last value instead of throwing. The field is readonly, but the
    /// dictionary itself can still be changed at run time.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, string> Hebrew = new()
    {
        // Settings window: tabs, controls, shortcuts
        ["Show on the bar"] = "מה מופיע בסרגל",
        ["Position"] = "מיקום",
        ["Bottom edge"] = "קצה תחתון",
        ["Top edge"] = "קצה עליון",
        ["Left edge"] = "קצה שמאלי",
        ["Right edge"] = "קצה ימני",
        ["Left"] = "שמאל",
        ["Center"] = "מרכז",
        ["Right"] = "ימין",
        ["Top"] = "למעלה",
        ["Middle"] = "אמצע",
        ["Bottom"] = "למטה",
        ["Open / close key"] = "מקש פתיחה / סגירה",
        ["Now {0} opens the bar, so it won't type {0} anymore."] = "עכשיו {0} פותח את הסרגל, אז הוא לא יקליד {0} יותר.",
        ["Click the box, then press any key or combo, or a mouse side button. Esc cancels. Forgot your key? Right-click GlassDock's icon near the clock > Show bar."] = "לחצו על התיבה, ואז על מקש או צירוף כלשהו, או על כפתור צד של העכבר. Esc מבטל. שכחתם את המקש? לחיצה ימנית על הסמל של GlassDock ליד השעון > הצגת הסרגל.",
        ["Recording... press keys or a mouse side button"] = "מקליט... לחצו על מקשים או על כפתור צד של העכבר",
        ["Recording... press the keys"] = "מקליט... לחצו על המקשים",
        ["Start GlassDock when Windows starts"] = "להפעיל את GlassDock כש-Windows עולה",
        ["Shortcuts"] = "קיצורי דרך",
        ["On the desktop"] = "על שולחן העבודה",
        ["In the Start menu"] = "בתפריט התחל",
        ["To pin it to Start: open Start, right-click GlassDock, Pin to Start. Windows doesn't let programs pin themselves."] = "כדי להצמיד להתחל: פתחו את התחל, לחצו על GlassDock בכפתור הימני, הצמד להתחל. Windows לא נותן לתוכנות להצמיד את עצמן.",
        ["More"] = "עוד",
        ["Quick controls"] = "פקדים מהירים",
        ["Under the bar"] = "מתחת לסרגל",
        ["Above the app (bubble)"] = "מעל האפליקציה (בועה)",
        ["On your bar"] = "בסרגל שלכם",
        ["Remove"] = "הסרה",
        ["Browse for a program..."] = "חיפוש תוכנה במחשב...",
        ["Add an app: one click"] = "הוספת אפליקציה בלחיצה אחת",
        ["Or search all apps  (double-click to add)"] = "או חיפוש בכל האפליקציות  (לחיצה כפולה להוספה)",
        ["Tip: drag a program or shortcut onto this window to add it."] = "טיפ: גררו תוכנה או קיצור דרך לחלון הזה כדי להוסיף אותם.",

        // Apps tab: what each app gets, and where its sites are kept
        ["Apps with extra controls"] = "אפליקציות עם פקדים נוספים",
        ["Put these on your bar, then hover them for their own buttons."] = "שימו אותן בסרגל, ואז העבירו את העכבר מעליהן כדי לקבל כפתורים משלהן.",
        ["You get: "] = "מה מקבלים: ",
        ["You need to: "] = "מה צריך לעשות: ",
        ["Mute and Deafen, even while Discord isn't focused."] = "השתקה והחרשה, גם כש-Discord לא בפוקוס.",
        ["use the same keys here and in Discord > Settings > Keybinds (\"Toggle Mute\" and \"Toggle Deafen\"), or the buttons do nothing."] = "להשתמש באותם מקשים כאן וב-Discord > הגדרות > Keybinds (\"Toggle Mute\" ו-\"Toggle Deafen\"), אחרת הכפתורים לא יעשו כלום.",
        ["Liked Songs, Shuffle Liked, your playlists, cover art, shuffle and repeat."] = "שירים שאהבתי, ערבוב שירים שאהבתי, הפלייליסטים שלכם, תמונת אלבום, ערבוב וחזרה.",
        ["nothing. The desktop app and the Microsoft Store app both work."] = "כלום. גם האפליקציה למחשב וגם זו מ-Microsoft Store עובדות.",
        ["Browsers (Firefox, Chrome, Edge, Brave, Opera...)"] = "דפדפנים (Firefox, Chrome, Edge, Brave, Opera...)",
        ["new tab, new window, private window, plus your own sites."] = "כרטיסייה חדשה, חלון חדש, חלון פרטי, וגם האתרים שלכם.",
        ["add your sites: click the browser in \"On your bar\" in the Add apps tab."] = "להוסיף את האתרים שלכם: לחצו על הדפדפן ב\"בסרגל שלכם\" בלשונית הוספת אפליקציות.",
        ["Library, Friends and Downloads."] = "ספרייה, חברים והורדות.",
        ["nothing."] = "כלום.",
        ["Any music or video player"] = "כל נגן מוזיקה או וידאו",
        ["play / pause, next, previous, song time and cover, in any language."] = "ניגון / השהיה, הבא, הקודם, זמן השיר ותמונת האלבום, בכל שפה.",
        ["nothing, as long as it shows in Windows' media pop-up (YouTube in a browser, VLC, Apple Music...)."] = "כלום, כל עוד הוא מופיע בחלונית המדיה של Windows (YouTube בדפדפן, VLC, Apple Music...).",
        ["NVIDIA app"] = "אפליקציית NVIDIA",
        ["save the last minutes of gameplay, screenshot (the camera button on the bar)."] = "שמירת הדקות האחרונות של המשחק, צילום מסך (כפתור המצלמה בסרגל).",
        ["nothing; Instant Replay can stay on by itself (the camera button's panel on the bar)."] = "כלום; Instant Replay יכול להישאר פועל לבד (בחלונית של כפתור המצלמה בסרגל).",
        ["Sites for {0}"] = "אתרים עבור {0}",
        ["Add site"] = "הוספת אתר",
        ["Enter a web address, like youtube.com"] = "הקלידו כתובת אתר, למשל youtube.com",
        ["Remove site"] = "הסרת אתר",
        ["Name (optional)"] = "שם (לא חובה)",
        ["Address"] = "כתובת",
        ["Discord mute"] = "השתקה ב-Discord",
        ["Discord deafen"] = "החרשה ב-Discord",
        ["Click a box and press the keys. Set the same keys in Discord > Settings > Keybinds (Toggle Mute / Toggle Deafen)."] = "לחצו על תיבה ואז על המקשים. הגדירו את אותם מקשים ב-Discord > הגדרות > Keybinds (Toggle Mute / Toggle Deafen).",
        ["Timer"] = "טיימר",
        ["\"Save last clip\" on the bar's camera button saves this much (NVIDIA's Alt+F10) to your Videos\\NVIDIA folder. To change it: Change in NVIDIA... > Settings > Video capture > Instant Replay length."] = "\"שמירת הקליפ האחרון\" בכפתור המצלמה שבסרגל שומרת את הזמן הזה (Alt+F10 של NVIDIA) לתיקייה Videos\\NVIDIA. כדי לשנות: שינוי ב-NVIDIA... > הגדרות > לכידת וידאו > אורך Instant Replay.",
        ["Change in NVIDIA..."] = "שינוי ב-NVIDIA...",
        ["Add"] = "הוספה",
        ["slow"] = "איטי",
        ["fast"] = "מהיר",

        ["Name"] = "שם",

        ["Space look"] = "מראה חלל",
        ["None"] = "ללא",
        ["Stars"] = "כוכבים",
        ["Milky Way"] = "שביל החלב",
        ["Transparency"] = "שקיפות",
        ["clear"] = "שקוף",
        ["solid"] = "אטום",
        ["Astronaut"] = "אסטרונאוט",
        ["A little astronaut on the bar"] = "אסטרונאוט קטן על הסרגל",
        ["Big text"] = "טקסט גדול",
        ["Bigger text and buttons, on the bar and here"] = "טקסט וכפתורים גדולים יותר, בסרגל וכאן",
        ["Sounds"] = "צלילים",

        ["Button and open / close sounds"] = "צלילי כפתורים ופתיחה / סגירה",
        ["Color"] = "צבע",

        // Animation
        ["Animation"] = "אנימציה",
        ["Animation speed"] = "מהירות האנימציה",
        ["Slide (spring)"] = "החלקה (קפיץ)",
        ["Bounce"] = "קפיצה",
        ["Fade"] = "דהייה",
        ["Zoom"] = "זום",
        ["Flip"] = "היפוך",
        ["Star Wars wipe  left → right"] = "מעבר מלחמת הכוכבים  משמאל לימין",
        ["Star Wars wipe  right → left"] = "מעבר מלחמת הכוכבים  מימין לשמאל",
        ["Star Wars iris"] = "עיגול מלחמת הכוכבים",
        ["Instant"] = "מיידי",

        ["Game colors"] = "צבעי משחקים",
        ["Space colors"] = "צבעי חלל",
        ["Colors"] = "צבעים",

        ["Nebula"] = "ערפילית",
        ["Deep Space"] = "חלל עמוק",
        ["Aurora"] = "זוהר צפוני",
        ["What's new"] = "מה חדש",

        ["Check for updates"] = "בדיקת עדכונים",
        ["Checking..."] = "בודק...",
        ["GlassDock {0} - you have the latest version."] = "GlassDock {0} - יש לכם את הגרסה האחרונה.",
        ["Version {0} is available."] = "גרסה {0} זמינה.",
        ["Update now"] = "עדכון עכשיו",
        ["Downloading..."] = "מוריד...",
        ["Downloading {0}%"] = "מוריד {0}%",
        ["Update: {0}"] = "עדכון: {0}",

        // Auto-update
        ["Update"] = "עדכון",
        ["A new GlassDock is ready: hover to update"] = "GlassDock חדש מוכן: העבירו את העכבר כדי לעדכן",
        ["GlassDock {0} is ready"] = "GlassDock {0} מוכן",
        ["Open the bar and hover the update icon at its end to update."] = "פתחו את הסרגל והעבירו את העכבר על סמל העדכון בקצה שלו כדי לעדכן.",
        ["Test only: nothing was installed."] = "בדיקה בלבד: שום דבר לא הותקן.",
        ["Two arrows in a circle at the end of the bar, only when a new version is out (GlassDock checks when it starts). Hover it and press Update now: a progress bar shows the download, then GlassDock restarts as the new version. Settings > Update does the same."] = "שני חצים בעיגול בקצה הסרגל, רק כשיש גרסה חדשה (GlassDock בודק כשהוא עולה). העבירו עליו את העכבר ולחצו על עדכון עכשיו: פס התקדמות מראה את ההורדה, ואז GlassDock עולה מחדש בגרסה החדשה. הגדרות > עדכון עושה את אותו הדבר.",
        ["Keep Instant Replay on"] = "להשאיר את Instant Replay פועל",
        ["Save last {0}"] = "שמירת קליפ של {0}",
        ["1 min"] = "דקה אחת",
        ["{0} sec"] = "{0} שניות",
        ["{0} min"] = "{0} דקות",
        ["NVIDIA's overlay settings weren't found."] = "ההגדרות של שכבת NVIDIA לא נמצאו.",
        ["NVIDIA settings"] = "הגדרות NVIDIA",
        ["Guide"] = "מדריך",
        ["Open the bar"] = "פתיחת הסרגל",
        ["Press {0} anywhere, even in a game, to open or close the bar on every monitor. Forgot the key? Right-click the GlassDock icon near the clock > Show bar."] = "לחצו {0} בכל מקום, גם בתוך משחק, כדי לפתוח או לסגור את הסרגל בכל המסכים. שכחתם את המקש? לחיצה ימנית על הסמל של GlassDock ליד השעון > הצגת הסרגל.",
        ["Hover an icon to peek at its panel; click it to keep the panel open while you move the mouse to it."] = "העבירו את העכבר מעל סמל כדי להציץ בחלונית שלו; לחיצה משאירה את החלונית פתוחה בזמן שמזיזים אליה את העכבר.",
        ["What each part does"] = "מה כל חלק עושה",
        ["Your apps"] = "האפליקציות שלכם",
        ["Click to open. Spotify, Discord, browsers and Steam have extra controls: one click shows them, a double-click opens the app. Hold and drag to reorder, right-click to remove. Add apps in the Add apps tab."] = "לחיצה פותחת. ל-Spotify, Discord, דפדפנים ו-Steam יש פקדים נוספים: לחיצה אחת מציגה אותם, לחיצה כפולה פותחת את האפליקציה. החזקה וגרירה משנות סדר, לחיצה ימנית מסירה. מוסיפים אפליקציות בלשונית הוספת אפליקציות.",
        ["Music"] = "מוזיקה",
        ["Play / pause, previous, next, shuffle and repeat for whatever is playing (Spotify, YouTube, any player). Drag the slider to jump in the song. Click the album cover to see it big."] = "ניגון / השהיה, הקודם, הבא, ערבוב וחזרה למה שמתנגן (Spotify, YouTube, כל נגן). גוררים את הפס כדי לקפוץ בשיר. לחיצה על תמונת האלבום מגדילה אותה.",
        ["One icon per monitor, with its number. Hover it to see the apps open on that monitor. Click an app to go to it, the arrows move it to the monitor on that side (a minimized app opens there), the X closes it."] = "סמל אחד לכל מסך, עם המספר שלו. העבירו את העכבר מעליו כדי לראות את האפליקציות הפתוחות במסך הזה. לחיצה על אפליקציה עוברת אליה, החצים מעבירים אותה למסך שבאותו צד (אפליקציה ממוזערת נפתחת שם), ה-X סוגר אותה.",
        ["Hover to pick where sound plays; the slider next to it sets the volume."] = "העבירו את העכבר כדי לבחור איפה הצליל מתנגן; הפס שלידו קובע את העוצמה.",
        ["Hover to pick which microphone to use."] = "העבירו את העכבר כדי לבחור באיזה מיקרופון להשתמש.",
        ["A volume slider for every app that plays sound."] = "פס עוצמה לכל אפליקציה שמשמיעה צליל.",
        ["Drag the slider to change the mouse speed (10 is Windows' normal speed)."] = "גררו את הפס כדי לשנות את מהירות העכבר (10 היא המהירות הרגילה של Windows).",
        ["Blocks ads and trackers in every app and browser by switching to AdGuard DNS. It glows while on. Windows asks Yes/No each time."] = "חוסם פרסומות ומעקב בכל אפליקציה ודפדפן על ידי מעבר ל-AdGuard DNS. הוא זוהר כשהוא פועל. Windows שואל כן/לא בכל פעם.",
        ["Shows your open programs as icons. Click one to block its internet (a red stop sign appears), click again to unblock. Windows asks Yes/No."] = "מציג את התוכנות הפתוחות כסמלים. לחיצה חוסמת לתוכנה את האינטרנט (מופיע תמרור עצור אדום), לחיצה נוספת מבטלת. Windows שואל כן/לא.",
        ["On PCs with NVIDIA: save the last minutes of gameplay or take a screenshot. At the end of its panel: keep Instant Replay on, and how much a clip saves (30 sec to 10 min)."] = "במחשבים עם NVIDIA: שמירת הדקות האחרונות של המשחק או צילום מסך. בסוף החלונית שלו: להשאיר את Instant Replay פועל, וכמה זמן כל קליפ שומר (30 שניות עד 10 דקות).",
        ["Start, pause and reset a timer; - and + change the time. It rings when done (switch the sound in its panel)."] = "הפעלה, השהיה ואיפוס של טיימר; - ו-+ משנים את הזמן. הוא מצלצל בסוף (את הצליל מפעילים או מכבים בחלונית שלו).",
        ["PC stats"] = "נתוני המחשב",
        ["CPU use, memory, and download and upload speed; with NVIDIA also graphics card use, temperature and video memory. Off until you turn it on in the Bar tab."] = "שימוש במעבד, זיכרון, ומהירות הורדה והעלאה; עם NVIDIA גם שימוש בכרטיס המסך, הטמפרטורה שלו וזיכרון הווידאו. כבוי עד שמפעילים אותו בלשונית סרגל.",
        ["Opens this window."] = "פותח את החלון הזה.",
        ["Good to know"] = "טוב לדעת",
        ["GlassDock never touches game files or game memory."] = "GlassDock אף פעם לא נוגע בקבצים או בזיכרון של משחקים.",
        ["Turn any part of the bar on or off in the Bar tab. Big text mode, colors and animations are in the Look tab."] = "אפשר להפעיל או לכבות כל חלק בסרגל בלשונית סרגל. מצב טקסט גדול, צבעים ואנימציות נמצאים בלשונית מראה.",
        ["The GlassDock icon near the clock: Settings, Show bar, Exit. Exit also turns Ad block off and removes internet blocks."] = "הסמל של GlassDock ליד השעון: הגדרות, הצגת הסרגל, יציאה. יציאה גם מכבה את חסימת הפרסומות ומסירה את חסימות האינטרנט.",
        ["Monitor {0}: its open apps"] = "מסך {0}: האפליקציות הפתוחות בו",
        ["Open apps"] = "אפליקציות פתוחות",
        ["No open apps here"] = "אין כאן אפליקציות פתוחות",
        ["Move to the monitor on the left"] = "העברה למסך משמאל",
        ["Move to the monitor on the right"] = "העברה למסך מימין",
        ["Close"] = "סגירה",
        ["Music controls"] = "פקדי מוזיקה",
        ["Speakers and volume"] = "רמקולים ועוצמה",
        ["Microphone"] = "מיקרופון",
        ["Ad block"] = "חסימת פרסומות",
        ["PC stats (CPU, graphics card, memory, internet)"] = "נתוני מחשב (מעבד, כרטיס מסך, זיכרון, אינטרנט)",
        ["NVIDIA clip and screenshot"] = "קליפ וצילום מסך של NVIDIA",
        ["Memory"] = "זיכרון",
        ["Processor"] = "מעבד",
        ["Graphics card"] = "כרטיס מסך",
        ["CPU and graphics card use, memory used / installed, and download / upload speed of all connected networks"] = "שימוש במעבד ובכרטיס המסך, זיכרון בשימוש / מותקן, ומהירות ההורדה / ההעלאה של כל הרשתות המחוברות",

        // Small buttons and tooltips
        ["Done"] = "הסתיים",
        ["Less time"] = "פחות זמן",
        ["More time"] = "יותר זמן",
        ["min"] = "דק'",
        ["sec"] = "שנ'",
        ["Pause"] = "השהיה",
        ["Start"] = "התחלה",
        ["Reset"] = "איפוס",
        ["Sound when done"] = "צליל בסיום",
        ["Save last clip"] = "שמירת הקליפ האחרון",
        ["Screenshot"] = "צילום מסך",
        ["Instant Replay on / off"] = "הפעלה / כיבוי של Instant Replay",
        ["NVIDIA has no shortcut for this. Set one in the NVIDIA app (Alt+Z > Settings > Keyboard shortcuts)."] = "ל-NVIDIA אין קיצור מקלדת לזה. הגדירו אחד באפליקציית NVIDIA (Alt+Z > הגדרות > קיצורי מקלדת).",
        ["{0}: blocked"] = "{0}: חסום",
        ["Block {0}"] = "חסימת {0}",
        ["Unblock all"] = "ביטול כל החסימות",
        ["No open programs to block"] = "אין תוכנות פתוחות לחסימה",
        ["Speakers: pick where sound plays"] = "רמקולים: לאן הצליל יוצא",
        ["Microphone: pick which one to use"] = "מיקרופון: באיזה להשתמש",
        ["Volume per app"] = "עוצמה לכל אפליקציה",
        ["Mouse speed"] = "מהירות העכבר",
        ["Ad block for the whole PC"] = "חסימת פרסומות לכל המחשב",
        ["Block a program's internet"] = "חסימת אינטרנט לתוכנה",
        ["NVIDIA: save the last minutes, screenshot"] = "NVIDIA: שמירת הדקות האחרונות, צילום מסך",
        ["Countdown timer"] = "טיימר",
        ["The download stopped. Please try again."] = "ההורדה נעצרה. נסו שוב.",
        ["Wireless battery (headset, keyboard, mouse)"] = "סוללה של מכשירים אלחוטיים (אוזניות, מקלדת, עכבר)",
        ["Wireless battery"] = "סוללה של מכשירים אלחוטיים",
        ["At the end of the bar: the battery % of connected Bluetooth headsets, keyboards and mice that tell Windows their battery, and of Logitech, Razer and HyperX devices on their own USB receiver. Updated every 3 minutes. Hover a line for the device's name. Nothing shows while no such device is connected; turn it off in the Bar tab."] = "בסוף הבר: אחוז הסוללה של אוזניות, מקלדות ועכברים מחוברים ב-Bluetooth שמדווחים ל-Windows על הסוללה שלהם, ושל מכשירי Logitech, Razer ו-HyperX עם מקלט USB משלהם. מתעדכן כל 3 דקות. רחפו מעל שורה כדי לראות את שם המכשיר. כשאין מכשיר כזה מחובר לא מוצג כלום; אפשר לכבות את זה בלשונית הבר.",
        ["Share a file (temp.sh)"] = "שיתוף קובץ (temp.sh)",
        ["Share a file"] = "שיתוף קובץ",
        ["Share a file: upload it and get a link"] = "שיתוף קובץ: העלאה וקבלת קישור",
        ["Drag a file here"] = "גררו קובץ לכאן",
        ["or click to choose one"] = "או לחצו כדי לבחור",
        ["Uploading {0}%"] = "מעלה {0}%",
        ["Cancel"] = "ביטול",
        ["Your uploads"] = "ההעלאות שלך",
        ["Click a name to copy its link. Links last 3 days."] = "לחיצה על שם מעתיקה את הקישור. הקישורים עובדים 3 ימים.",
        ["Nothing uploaded yet"] = "עוד לא הועלה כלום",
        ["Remove from the list"] = "הסרה מהרשימה",
        ["Link works until {0}"] = "הקישור עובד עד {0}",
        ["Link copied"] = "הקישור הועתק",
        ["Couldn't copy: another app is using the clipboard. Try again."] = "ההעתקה נכשלה: אפליקציה אחרת משתמשת בלוח. נסו שוב.",
        ["Uploaded: click its name to copy the link."] = "הועלה: לחצו על השם כדי להעתיק את הקישור.",
        ["Pick a file, not a folder."] = "בחרו קובץ, לא תיקייה.",
        ["Upload cancelled"] = "ההעלאה בוטלה",
        ["Upload failed: {0}"] = "ההעלאה נכשלה: {0}",
        ["temp.sh takes files up to 4 GB."] = "temp.sh מקבל קבצים עד 4 GB.",
        ["temp.sh sent back no link."] = "temp.sh לא החזיר קישור.",
        ["Click the cloud to open a box: drag a file onto its left side (or click there to choose one) and it uploads to temp.sh with a progress bar, then its link is copied. Your uploads are listed on the right by file name: click one to copy its link again, the ✕ removes it from the list. Links stop working after 3 days and leave the list by themselves. Off until you turn it on in the Bar tab."] = "לחיצה על הענן פותחת חלון: גררו קובץ לצד שמאל (או לחצו שם כדי לבחור) והוא עולה ל-temp.sh עם פס התקדמות, ואז הקישור מועתק. ההעלאות שלך מופיעות מימין לפי שם הקובץ: לחיצה על שם מעתיקה שוב את הקישור, וה-✕ מסיר אותו מהרשימה. הקישורים מפסיקים לעבוד אחרי 3 ימים ויוצאים מהרשימה מעצמם. כבוי עד שמפעילים אותו בלשונית הסרגל.",
        ["Mute"] = "השתקה",
        ["Deafen"] = "החרשה",
        ["Settings"] = "הגדרות",
        ["Shuffle"] = "ערבוב",
        ["Previous"] = "הקודם",
        ["Play / pause"] = "ניגון / השהיה",
        ["Next"] = "הבא",
        ["Repeat"] = "חזרה",
        ["Nothing playing"] = "שום דבר לא מתנגן",
        ["Click to see it big"] = "לחצו כדי לראות בגדול",
        ["New tab"] = "כרטיסייה חדשה",
        ["New window"] = "חלון חדש",
        ["Private"] = "חלון פרטי",
        ["Incognito"] = "גלישה בסתר",
        ["Library"] = "ספרייה",
        ["Friends"] = "חברים",
        ["Downloads"] = "הורדות",
        ["Liked Songs"] = "שירים שאהבתי",
        ["Shuffle Liked"] = "ערבוב שירים שאהבתי",
        ["Mouse back button"] = "כפתור אחורה בעכבר",
        ["Mouse forward button"] = "כפתור קדימה בעכבר",
        ["Download"] = "הורדה",
        ["Clear"] = "ניקוי",
        ["No microphones found"] = "לא נמצאו מיקרופונים",
        ["No speakers found"] = "לא נמצאו רמקולים",
        ["No app is playing sound"] = "אף אפליקציה לא משמיעה קול",
        ["Waiting for Windows..."] = "ממתין ל-Windows...",

        // Tooltips and menus
        ["Ad block on (AdGuard DNS) - click to turn off"] = "חסימת הפרסומות פועלת (AdGuard DNS) - לחצו לכיבוי",
        ["Ad block off - click to block ads on the whole PC"] = "חסימת הפרסומות כבויה - לחצו כדי לחסום פרסומות בכל המחשב",
        ["Speed {0}"] = "מהירות {0}",
        ["Hover an app for quick controls"] = "העבירו את העכבר מעל אפליקציה לפקדים מהירים",
        ["Remove {0}"] = "הסרת {0}",
        ["Open apps per monitor"] = "אפליקציות פתוחות לפי מסך",
        ["Add apps"] = "הוספת אפליקציות",
        ["Works best with"] = "עובד הכי טוב עם",
        ["Show bar ({0})"] = "הצגת הסרגל ({0})",
        ["Exit"] = "יציאה",
        ["GlassDock is running"] = "GlassDock פועל",
        ["Press {0} to open the bar. Forgot the key? Right-click this icon > Show bar."] = "לחצו {0} כדי לפתוח את הסרגל. שכחתם את המקש? לחיצה ימנית על הסמל הזה > הצגת הסרגל.",
        ["GlassDock updated to {0}"] = "GlassDock עודכן לגרסה {0}",
        ["Everything's back where you left it."] = "הכול חזר למקום שבו השארתם אותו.",

        // Messages
        ["GlassDock can't show over this game"] = "GlassDock לא יכול להופיע מעל המשחק הזה",
        ["It's in exclusive Fullscreen. Switch the game's Display Mode to Borderless / Windowed Fullscreen and the bar will show over it."] = "המשחק במסך מלא בלעדי (exclusive Fullscreen). העבירו את מצב התצוגה של המשחק ל-Borderless / Windowed Fullscreen והסרגל יופיע מעליו.",
        ["{0} has Windows' fullscreen optimizations turned off, so nothing can show over it. Click here to turn them back on; it works the next time you start the game."] = "ב-{0} כבויים מיטובי המסך המלא של Windows, אז שום דבר לא יכול להופיע מעליו. לחצו כאן כדי להפעיל אותם שוב; זה עובד בפעם הבאה שתפעילו את המשחק.",
        ["Done. Start {0} again and the bar will show over it."] = "בוצע. הפעילו את {0} מחדש והסרגל יופיע מעליו.",
        ["Couldn't open {0}: {1}"] = "לא הצלחתי לפתוח את {0}: {1}",
        ["Windows didn't let GlassDock watch the open key. Restart GlassDock."] = "Windows לא אישר ל-GlassDock להאזין למקש הפתיחה. הפעילו מחדש את GlassDock.",
        ["GlassDock - Settings"] = "GlassDock - הגדרות",
        ["Bar"] = "סרגל",
        ["Apps"] = "אפליקציות",
        ["Media"] = "מדיה",
        ["Look"] = "מראה",
        ["Language"] = "שפה",
        ["Something went wrong ({0}). Details are in {1}"] = "משהו השתבש ({0}). הפרטים נמצאים ב-{1}",
        ["{0}: fullscreen optimizations are off for all users, so nothing can show over it. To fix: the game's .exe > Properties > Compatibility > Change settings for all users > untick \"Disable fullscreen optimizations\"."] = "{0}: מיטובי המסך המלא כבויים לכל המשתמשים, אז שום דבר לא יכול להופיע מעליו. לתיקון: קובץ ה-exe של המשחק > מאפיינים > תאימות > שנה הגדרות עבור כל המשתמשים > הורידו את הסימון מ\"השבת מיטובי מסך מלא\".",
        ["Couldn't switch to {0}: {1}"] = "לא הצלחתי לעבור אל {0}: {1}",
        ["No network connection found."] = "לא נמצא חיבור לרשת.",
        ["Windows didn't accept the change."] = "Windows לא קיבל את השינוי.",
        ["The download isn't from GlassDock's site."] = "ההורדה לא מגיעה מהאתר של GlassDock.",
        ["This is a development build; updates replace the single-file version you share."] = "זו גרסת פיתוח; עדכונים מחליפים רק את הגרסה שאתם משתפים.",
        ["The download didn't match its checksum, so nothing was changed."] = "ההורדה לא תאמה לחתימה שלה, אז שום דבר לא השתנה.",

        // Phone remote
        ["Phone remote"] = "שליטה מהטלפון",
        ["Phone"] = "טלפון",
        ["Control GlassDock from your phone (same Wi-Fi only)"] = "שליטה ב-GlassDock מהטלפון (רק באותו Wi-Fi)",
        ["Music, sound, NVIDIA clips and PC info from an Android phone on your home Wi-Fi. Windows asks Yes/No once, to let the phone through its firewall."] = "מוזיקה, צליל, קליפים של NVIDIA ומידע על המחשב מטלפון Android ב-Wi-Fi הביתי. Windows שואל כן/לא פעם אחת, כדי לתת לטלפון לעבור את חומת האש.",
        ["Android app"] = "אפליקציית Android",
        ["Copy link"] = "העתקת קישור",
        ["Scan this with the phone's camera, or open {0} on the phone and press the Android button. It is always the newest version."] = "סרקו את זה במצלמת הטלפון, או פתחו בטלפון את {0} ולחצו על הכפתור של Android. תמיד מקבלים את הגרסה החדשה ביותר.",
        ["Windows treats this network as public, so phones can't connect. In Windows Settings > Network, open your Wi-Fi and choose Private network."] = "Windows מתייחס לרשת הזאת כציבורית, ולכן טלפונים לא יכולים להתחבר. בהגדרות Windows > רשת, פתחו את ה-Wi-Fi ובחרו רשת פרטית.",
        ["Another program is using port {0}."] = "תוכנה אחרת משתמשת בפורט {0}.",
        ["Pairing"] = "צימוד",
        ["Pair a phone"] = "צימוד טלפון",
        ["New code"] = "קוד חדש",
        ["Type this code in the app within 2 minutes. The app then shows PC check {0}: press Pair only if it is the same. A different number means the phone app needs updating, or it isn't talking to this PC."] = "הקלידו את הקוד באפליקציה תוך 2 דקות. האפליקציה תציג אז מספר בדיקה {0}: לחצו על צימוד רק אם הוא זהה. מספר אחר אומר שצריך לעדכן את האפליקציה בטלפון, או שהיא לא מדברת עם המחשב הזה.",
        ["Not on the bar: control music, sound, the mouse speed and NVIDIA clips, and see PC stats and parts, from the GlassDock app on an Android phone on the same Wi-Fi. Turn it on in the Phone remote tab, then pair the phone once with the code shown there."] = "לא בסרגל: שליטה במוזיקה, בצליל, במהירות העכבר ובקליפים של NVIDIA, וצפייה בנתוני המחשב וברכיביו, מאפליקציית GlassDock בטלפון Android באותו Wi-Fi. מפעילים בלשונית שליטה מהטלפון, ואז מצמדים את הטלפון פעם אחת עם הקוד שמוצג שם.",
    };
}
