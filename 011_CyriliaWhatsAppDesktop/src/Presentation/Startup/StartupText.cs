/*
 * Supplies the startup screens' display text from the StartupStrings resources embedded in this
 * assembly. Each property looks up its key every time it is read, so the text follows the current
 * UI culture at that moment. A key with no entry comes back as the key name itself.
 */
using System.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Startup
{
    public static class StartupText
    {
        public static string RememberHint => Get("RememberHint");
        public static string RememberSaveFailedTitle => Get("RememberSaveFailedTitle");
        public static string UnrelatedCredentialPreserved => Get("UnrelatedCredentialPreserved");
        public static string CompletionTitle => Get("CompletionTitle");
        /// <summary>
        /// FirstRunSetupView puts this label, a colon and a space before the migration run id.
        /// </summary>
        public static string RunIdentity => Get("RunIdentity");
        public static string ResultCounts => Get("ResultCounts");
        /// <summary>
        /// Member order does not matter here: the static field is initialized before the first
        /// access that reads it, and the properties only reach it through Get when they are read.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager("Cyrilia.WhatsApp.Desktop.Presentation.Startup.StartupStrings", typeof(StartupText).Assembly);

        /// <summary>
        /// GetString returns null for a key with no entry, and that null becomes the key name; for
        /// example, Get("Scan") shows "Scan". A missing neutral resource set still makes GetString
        /// throw MissingManifestResourceException.
        /// </summary>
        private static string Get(string key) => Resources.GetString(key) ?? key;
        /// <summary>
        /// Like the ones above, each property's name is the same as its resource key.
        /// </summary>
        public static string Title => Get("Title");
        public static string Subtitle => Get("Subtitle");
        public static string SourceTitle => Get("SourceTitle");
        public static string SourceHint => Get("SourceHint");
        public static string SourceLabel => Get("SourceLabel");
        public static string Scan => Get("Scan");
        public static string Apply => Get("Apply");
        public static string Skip => Get("Skip");
        public static string Recheck => Get("Recheck");
        public static string Continue => Get("Continue");
        public static string Close => Get("Close");
        public static string Review => Get("Review");
        public static string Advanced => Get("Advanced");
        public static string Ready => Get("Ready");
        public static string Scanning => Get("Scanning");
        public static string Blocked => Get("Blocked");
        public static string PlanReady => Get("PlanReady");
        public static string Applying => Get("Applying");
        public static string Skipping => Get("Skipping");
        public static string ScanFailed => Get("ScanFailed");
        public static string SourceChanged => Get("SourceChanged");
        public static string SourceRequired => Get("SourceRequired");
        public static string Uncertain => Get("Uncertain");
        public static string ReadFailed => Get("ReadFailed");
        public static string StillUncertain => Get("StillUncertain");
        public static string ObservedComplete => Get("ObservedComplete");
        public static string Skipped => Get("Skipped");
        public static string Applied => Get("Applied");
        public static string PlanSummary => Get("PlanSummary");
        public static string PlanDetails => Get("PlanDetails");
        public static string ResultSummary => Get("ResultSummary");
        public static string AtomicMeaning => Get("AtomicMeaning");
        public static string LoginTitle => Get("LoginTitle");
        public static string LoginSubtitle => Get("LoginSubtitle");
        public static string UserName => Get("UserName");
        public static string Password => Get("Password");
        public static string Remember => Get("Remember");
        public static string Forget => Get("Forget");
        public static string Login => Get("Login");
        public static string ServiceUrl => Get("ServiceUrl");
        public static string LoginSideTitle => Get("LoginSideTitle");
        public static string LoginSideText => Get("LoginSideText");
        public static string LoginBusy => Get("LoginBusy");
    }
}
