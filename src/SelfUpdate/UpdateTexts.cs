namespace SelfUpdate
{
    // Every word the update section shows. The main window fills the fields
    // through its translation function; the English defaults keep a plain
    // new UpdateTexts() usable, e.g. in tests.
    internal sealed class UpdateTexts
    {
        // Labels of the About dialog's update section.
        public string Section = "Updates";
        public string Auto = "Check for updates at start";
        public string Check = "Check now";
        public string Download = "Download";
        public string ReleasePage = "Release page";
        public string Restart = "Restart now";

        // Status lines; {0} is a version number.
        public string Checking = "Checking for updates…";
        public string UpToDate = "Version {0} is the newest version.";
        public string Available = "Version {0} is available.";
        public string Downloading = "Downloading version {0}…";
        public string Ready = "Version {0} is downloaded. Restart to install it.";
        // Put before the error's own message, e.g. "Update failed: signature does not match".
        public string Error = "Update failed: ";
        // {0} is the address the browser could not be made to open.
        public string OpenFailed = "Could not open the browser. The release page is {0}";

        // Why a newer version is offered on the release page only, added after
        // Available. {0} in ReasonScoop is the Scoop app's name.
        public string ReasonScoop = "Installed with Scoop: update it with \"scoop update {0}\".";
        public string ReasonManaged = "This installation is managed elsewhere; update it from the release page.";
        public string ReasonUnsigned = "This release has no signed download; get it from the release page.";
        public string ReasonReadonly = "The program folder is not writable; get the new version from the release page.";
    }
}
