/*
 * Declares three private enums nested in MainWindow, describing the login method, the login step
 * and the OnbGrant kind.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Net.Http;
using CalviNix.Core;
using CalviNix.Platform.Windows;

namespace CalviNix.App
{
    public partial class MainWindow : Window
    {
        private enum LoginMode
        {
            Phone,
            Email
        }

        private enum LoginPhase
        {
            Phone,
            BotActivation,
            Code
        }

        /// <summary>
        /// None is the zero value, so an unassigned OnbGrant field defaults to it.
        /// </summary>
        private enum OnbGrant
        {
            None,
            TrialGift,
            PaidIntro,
        }
    }
}
