partial class Bar
{
    sealed partial class AdBlockSwitch
    {
        /// <summary>
        /// One toggle at a time: a click while Windows is still asked shows the waiting hint and
        /// does nothing else. Every bar's switch lights through AdBlock.Changed.
        /// </summary>
        async void Click()
        {
            if (busy) return;
            busy = true;
            Explain();
            try
            {
                bool now = await AdBlock.Toggle();
                // Toggle hands back the old state when the script did not run through.
                if (now == on) Program.Error(L.T("Windows didn't accept the change."));
                AdBlock.Changed?.Invoke(now);
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                Program.Error(e.Message);
            }
            finally { busy = false; }
            // The hint is shown again only while it is still this switch's panel.
            if (bar.IsOpen && bar.anchor == Button) Explain();
        }
    }
}
