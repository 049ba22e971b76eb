/*
 * Routes Ctrl/Cmd+S to the save callback and plain Return to the next-row callback, reporting
 * whether the key was handled.
 */
using System;
using System.Threading.Tasks;

namespace AiAccounting.App.Services;

public static class KeyboardShortcutDispatcher
{
    public static bool TryHandleWorkspaceKey(string key, bool isCtrlOrCmdPressed, Func<Task> onSaveShortcut, Action onNextRowShortcut)
    {
        if (isCtrlOrCmdPressed && string.Equals(key, "S", StringComparison.OrdinalIgnoreCase))
        {
            onSaveShortcut();
            return true;
        }

        // Ctrl or Cmd with Return matches neither branch, so it returns false.
        if (!isCtrlOrCmdPressed && string.Equals(key, "Return", StringComparison.OrdinalIgnoreCase))
        {
            onNextRowShortcut();
            return true;
        }

        return false;
    }
}
