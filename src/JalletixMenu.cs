/*
 * Fills a settings page through a JalletixMenuFill component, adding it on first use, and logs any
 * failure as a warning, at most eight times.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

internal static class JalletixMenu
{
    /// <summary>
    /// Count of warnings logged so far; from eight on, Warn stays silent.
    /// </summary>
    private static int _warned;

    internal static void Show(Component page, int index)
    {
        try
        {
            if (page == null)
            {
                return;
            }

            // An existing fill component on the page is reused rather than a second one being
            // added.
            JalletixMenuFill fill = page.GetComponent<JalletixMenuFill>()
                               ?? page.gameObject.AddComponent<JalletixMenuFill>();
            fill.Show(index);
        }
        catch (Exception e)
        {
            Warn("couldn't fill the tab: " + e);
        }
    }

    internal static void Warn(string s)
    {
        if (_warned >= 8)
        {
            return;
        }

        _warned++;
        Plugin.JALLETIXLog.LogWarning("Settings page: " + s);
    }
}
