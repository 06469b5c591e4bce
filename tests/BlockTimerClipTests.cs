using Xunit;

public class BlockTimerClipTests
{
    [Fact]
    public void Countdown_runs_down_rings_once_and_starts_over_after()
    {
        int rings = 0;
        using var rang = new ManualResetEventSlim();
        Action done = () => { Interlocked.Increment(ref rings); rang.Set(); };
        // Countdown is static, so it is reset both before and after, and the handler is removed,
        // to keep other tests out.
        Countdown.Reset();
        Countdown.Done += done;
        try
        {
            Countdown.Start(TimeSpan.FromMilliseconds(150));
            Assert.True(Countdown.Running);
            Assert.False(Countdown.Idle);
            Assert.InRange(Countdown.Left, TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(150));
            Assert.True(rang.Wait(5000));
            // The wait after the first ring gives a second ring time to show up before the count
            // is checked.
            Thread.Sleep(100);
            Assert.Equal(1, rings);
            Assert.True(Countdown.Rang);
            // Once rung, the timer is neither running nor idle; Rang is a state of its own.
            Assert.False(Countdown.Running || Countdown.Idle);
            Assert.Equal(TimeSpan.Zero, Countdown.Left);

            // A start after the ring counts the whole length again.
            Countdown.Start(TimeSpan.FromMinutes(5));
            Assert.False(Countdown.Rang);
            Assert.True(Countdown.Left > TimeSpan.FromMinutes(4));
        }
        finally
        {
            Countdown.Done -= done;
            Countdown.Reset();
        }
    }

    [Fact]
    public void Countdown_pause_holds_the_time_start_resumes_and_reset_silences()
    {
        int rings = 0;
        Action done = () => Interlocked.Increment(ref rings);
        Countdown.Reset();
        Countdown.Done += done;
        try
        {
            Countdown.Start(TimeSpan.FromSeconds(10));
            // Some time must pass so the held value is strictly under the full length.
            Thread.Sleep(50);
            Countdown.Pause();
            TimeSpan held = Countdown.Left;
            Assert.True(held < TimeSpan.FromSeconds(10));
            Assert.False(Countdown.Running || Countdown.Idle || Countdown.Rang);
            Thread.Sleep(50);
            // While paused, Left does not move.
            Assert.Equal(held, Countdown.Left);

            // Paused, Start resumes from what was left and ignores the length it is given.
            Countdown.Start(TimeSpan.FromMinutes(5));
            Assert.True(Countdown.Running);
            Assert.True(Countdown.Left <= held);

            // A reset before the end means no ring, from this run or a paused one.
            Countdown.Reset();
            Assert.True(Countdown.Idle);
            Assert.False(Countdown.Running || Countdown.Rang);
            Assert.Equal(TimeSpan.Zero, Countdown.Left);
            // A 50 ms run, paused and then reset, is followed by a 200 ms wait, well past its end,
            // to show that no ring comes.
            Countdown.Start(TimeSpan.FromMilliseconds(50));
            Countdown.Pause();
            Countdown.Reset();
            Thread.Sleep(200);
            Assert.Equal(0, rings);
        }
        finally
        {
            Countdown.Done -= done;
            Countdown.Reset();
        }
    }

    /// <summary>
    /// Steps clamp to 1 s and 5999 s (99:59): 300 + 60 = 360, 30 - 60 gives 1, 5970 + 60 gives
    /// 5999.
    /// </summary>
    [Theory]
    [InlineData(300, 60, 360)]
    [InlineData(30, -60, 1)]
    [InlineData(5970, 60, 5999)]
    public void Countdown_step_stays_within_one_second_and_99_59(int seconds, int delta, int expected) =>
        Assert.Equal(expected, Countdown.Step(seconds, delta));

    [Fact]
    public void NetBlock_scripts_block_unblock_and_remove_all_of_its_own()
    {
        const string app = @"C:\Program Files\My App\app.exe";
        // Each rule is named 'GlassDock: ' plus the path, and the group is what later finds the
        // rules again.
        Assert.Equal(@"New-NetFirewallRule -DisplayName 'GlassDock: C:\Program Files\My App\app.exe' -Group 'GlassDock' -Direction Outbound -Action Block -Program 'C:\Program Files\My App\app.exe'",
            NetBlock.Script(app, true));
        // Unblock removes only the group's rules whose program filter equals this path.
        Assert.Equal("Get-NetFirewallRule -Group 'GlassDock' -ErrorAction SilentlyContinue | Where-Object { ($_ | Get-NetFirewallApplicationFilter).Program -eq 'C:\\Program Files\\My App\\app.exe' } | Remove-NetFirewallRule",
            NetBlock.Script(app, false));
        // With no path every rule of the group goes, which is also Program.ExitScript's teardown.
        Assert.Equal("Get-NetFirewallRule -Group 'GlassDock' -ErrorAction SilentlyContinue | Remove-NetFirewallRule", NetBlock.Script());
        Assert.Equal(NetBlock.Script(), NetBlock.Script(null, false));
        // Blocking needs a path; only unblock accepts null.
        Assert.Throws<ArgumentNullException>(() => NetBlock.Script(null, true));
    }

    [Fact]
    public void NetBlock_script_doubles_every_kind_of_single_quote_in_a_path()
    {
        // PowerShell also treats the curly quotes as single quotes, so they are doubled too.
        // $(evil) stays as typed because single-quoted text is not expanded.
        string script = NetBlock.Script("C:\\Games\\Tom's \u2018best\u2019 $(evil)\\go.exe", true);
        const string quoted = "'C:\\Games\\Tom''s \u2018\u2018best\u2019\u2019 $(evil)\\go.exe'";
        Assert.EndsWith("-Program " + quoted, script);
        // The display name shares the opening quote with its prefix, so the expected text drops
        // the first quote.
        Assert.Contains("-DisplayName 'GlassDock: " + quoted[1..], script);
    }

    [Theory]
    [InlineData(30, "30 sec")]
    [InlineData(60, "1 min")]
    [InlineData(90, "1.5 min")]
    public void Nvidia_length_labels(int seconds, string label)
    {
        // Labels depend on the language in Prefs.Current, which is put back afterwards.
        var saved = Prefs.Current;
        try
        {
            Prefs.Current = new Prefs { Language = "en" };
            Assert.Equal(label, Nvidia.Length(seconds));
        }
        finally { Prefs.Current = saved; }
    }

    [Fact]
    public void PcInfo_lists_videos_newest_first_kept_until_forgotten_and_paths_only_for_listed_names()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string saved = PcInfo.Folder;
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "Game"));
            // The newer clip is written first, so only the creation times give the order.
            string newer = Path.Combine(folder, "Desktop 2.MP4");
            File.WriteAllBytes(newer, new byte[3]);
            File.SetCreationTime(newer, new DateTime(2024, 2, 1));
            string older = Path.Combine(folder, "Game", "Game 1.mp4");
            File.WriteAllBytes(older, new byte[10]);
            File.SetCreationTime(older, new DateTime(2024, 1, 1));
            // Only videos count. The extension matches in any case, and subfolders are searched.
            File.WriteAllBytes(Path.Combine(folder, "shot.png"), new byte[5]);
            PcInfo.Folder = folder;
            // The clip list is cached, so it is forgotten after Folder changes.
            PcInfo.ForgetClips();

            var clips = PcInfo.Clips();
            Assert.Equal(["Desktop 2.MP4", "Game 1.mp4"], clips.Select(c => c.Name));
            Assert.Equal([3L, 10L], clips.Select(c => c.Size));
            Assert.Equal(newer, PcInfo.ClipPath("Desktop 2.MP4"));
            Assert.Equal(older, PcInfo.ClipPath("Game 1.mp4"));
            Assert.Null(PcInfo.ClipPath("shot.png"));
            // ClipPath answers only bare names from the list, never a relative path.
            Assert.Null(PcInfo.ClipPath(Path.Combine("Game", "Game 1.mp4")));

            // A new clip shows only once the list is forgotten.
            File.WriteAllBytes(Path.Combine(folder, "Later.mp4"), new byte[1]);
            Assert.Equal(2, PcInfo.Clips().Count);
            Assert.Null(PcInfo.ClipPath("Later.mp4"));
            PcInfo.ForgetClips();
            Assert.Equal(3, PcInfo.Clips().Count);
        }
        finally
        {
            PcInfo.Folder = saved;
            PcInfo.ForgetClips();
            Directory.Delete(folder, true);
        }
    }
}
