/*
 * Looks up the onboarding screens' display strings from the OnboardingStrings resources embedded
 * in this assembly and exposes each one as a static read-only property. Every property goes
 * through the shared lookup each time it is read. Text therefore follows
 * CultureInfo.CurrentUICulture at the moment of access, not at startup. A key that no resource
 * culture supplies fails with an exception instead of yielding blank text.
 */
using System.Globalization;
using System.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding
{
    public static class OnboardingText
    {
        /// <summary>
        /// The base name must match the embedded resource's manifest name exactly; if it drifts,
        /// GetString throws MissingManifestResourceException for every key.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager(
            "Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding.OnboardingStrings",
            typeof(OnboardingText).Assembly);

        /// <summary>
        /// Resolves through the normal resource fallback chain, from the current UI culture toward
        /// the neutral resources. GetString returns null only when no culture holds the key, and
        /// that case becomes an exception carrying the key name, so a misspelt key surfaces the
        /// first time it is displayed.
        /// </summary>
        private static string Get(string key) =>
            Resources.GetString(key, CultureInfo.CurrentUICulture) ??
            throw new MissingManifestResourceException(key);

        /// <summary>
        /// Property names match their resource keys one to one. A new string needs both a property
        /// here and a resource entry, at least in the neutral resources for it to resolve under
        /// every culture.
        /// </summary>
        public static string Title => Get("Title");
        public static string FirstTitle => Get("FirstTitle");
        public static string FirstHelp => Get("FirstHelp");
        public static string Checking => Get("Checking");
        public static string ReadFailed => Get("ReadFailed");
        public static string CheckHelp => Get("CheckHelp");
        public static string NoPermission => Get("NoPermission");
        public static string SetupRequired => Get("SetupRequired");
        public static string SignInRequired => Get("SignInRequired");
        public static string ContinueTitle => Get("ContinueTitle");
        public static string ContinueHelp => Get("ContinueHelp");

        public static string ConnectedTitle => Get("ConnectedTitle");
        public static string ConnectedHelp => Get("ConnectedHelp");
        public static string Link => Get("Link");
        public static string Continue => Get("Continue");
        public static string Manage => Get("Manage");
        public static string Retry => Get("Retry");
        public static string Cancel => Get("Cancel");
        public static string Close => Get("Close");
        public static string DefaultPhoneName => Get("DefaultPhoneName");
        public static string PreparingQr => Get("PreparingQr");
        public static string ChooseTitle => Get("ChooseTitle");
        public static string ChooseHelp => Get("ChooseHelp");
        public static string ShowQr => Get("ShowQr");
        public static string QrTitle => Get("QrTitle");
        public static string QrHelp => Get("QrHelp");
        public static string PhoneSteps => Get("PhoneSteps");
        public static string Waiting => Get("Waiting");
        public static string RefreshQr => Get("RefreshQr");
        public static string QrUnavailable => Get("QrUnavailable");
        public static string Success => Get("Success");
        public static string SuccessHelp => Get("SuccessHelp");
        public static string Session => Get("Session");
        public static string Phone => Get("Phone");
        public static string Identity => Get("Identity");
        public static string Activation => Get("Activation");
        public static string Reception => Get("Reception");
        public static string Busy => Get("Busy");
        public static string VerifyTitle => Get("VerifyTitle");
        public static string VerifyHelp => Get("VerifyHelp");
        public static string VerifyAction => Get("VerifyAction");
        public static string Unavailable => Get("Unavailable");
        public static string UnavailableHelp => Get("UnavailableHelp");
        public static string Back => Get("Back");
        public static string EnterDashboard => Get("EnterDashboard");
    }
}
