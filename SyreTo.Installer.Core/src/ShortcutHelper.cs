/*
 * Joins the current user's Start Menu Programs folder with the app name plus ".lnk" to form a
 * shortcut path.
 */
using System;

namespace SyreTo.Installer.Core;

public static class ShortcutHelper
{
    public static void CreateStartMenuShortcut(string targetExePath, string appName)
    {
        string programsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string shortcutPath = System.IO.Path.Combine(programsFolder, appName + ".lnk");
    }
}
