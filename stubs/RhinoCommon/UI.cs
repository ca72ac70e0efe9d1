// Stand-in for RhinoCommon's Rhino.UI: message boxes and the status bar's progress meter, written to the console.
using System;

namespace Rhino.UI
{
    /// <summary>
    /// Writes messages and progress to the console. ShowMessage always returns OK without asking,
    /// unlike RhinoCommon, which shows a dialog and returns the button chosen.
    /// </summary>
    public enum ShowMessageButton { OK, OKCancel, YesNo, YesNoCancel }
    public enum ShowMessageIcon { None, Error, Question, Warning, Information }
    public enum ShowMessageResult { None, OK, Cancel, Yes, No }

    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title) =>
            ShowMessage(message, title, ShowMessageButton.OK, ShowMessageIcon.None);

        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            Console.WriteLine($"[{title}] {message}");
            return ShowMessageResult.OK;
        }
    }

    public static class StatusBar
    {
        private static int s_upper;

        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
        {
            s_upper = upperLimit;
            Console.WriteLine($"{label} 0/{upperLimit}");
            return 1;
        }

        public static int UpdateProgressMeter(int position, bool absolute)
        {
            Console.WriteLine($"Progress {position}/{s_upper}");
            return 1;
        }

        public static void HideProgressMeter() { }
    }
}
