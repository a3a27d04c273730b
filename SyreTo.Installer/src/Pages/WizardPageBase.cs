using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// Base class for wizard pages providing common functionality for wizard navigation.
    /// </summary>
    public class WizardPageBase : UserControl
    {
        /// <summary>
        /// Enables or disables the Next button in the wizard form.
        /// </summary>
        /// <param name="enabled">True to enable the button, false to disable it.</param>
        public void SetNextButtonEnabled(bool enabled)
        {
            // Every helper here does nothing when the page has no parent form yet or the form is
            // not WizardForm, so calling them early is harmless.
            if (FindForm() is WizardForm form)
            {
                form.SetNextButtonEnabled(enabled);
            }
        }

        /// <summary>
        /// Enables or disables the Back button in the wizard form.
        /// </summary>
        /// <param name="enabled">True to enable the button, false to disable it.</param>
        public void SetBackButtonEnabled(bool enabled)
        {
            if (FindForm() is WizardForm form)
            {
                form.SetBackButtonEnabled(enabled);
            }
        }

        /// <summary>
        /// Automatically advances to the next page after a short delay.
        /// </summary>
        /// <param name="delayMs">Delay in milliseconds before advancing.</param>
        public async Task AutoAdvanceAsync(int delayMs = 800)
        {
            // Runs on the caller's context so TriggerNextAsync reaches the form from the thread
            // that called this method.
            await Task.Delay(delayMs);
            if (FindForm() is WizardForm form)
            {
                await form.TriggerNextAsync();
            }
        }

        public async Task SwitchToRepairFlowAsync()
        {
            if (FindForm() is WizardForm form)
            {
                await form.SwitchToRepairFlow();
            }
        }

        public async Task SwitchToUninstallFlowAsync()
        {
            if (FindForm() is WizardForm form)
            {
                await form.SwitchToUninstallFlow();
            }
        }

        /// <summary>
        /// Requests that the installer form grows to at least the given client
        /// height (additive: only raises the form's minimum size, never lowers it).
        /// </summary>
        public void RequestMinimumClientHeight(int clientHeight)
        {
            if (FindForm() is WizardForm form)
            {
                form.EnsureMinimumClientHeight(clientHeight);
            }
        }

        /// <summary>
        /// Shows a "Try Again" button in the given button panel that invokes
        /// <paramref name="onRetry"/> when clicked.
        /// </summary>
        public void ShowRetryButton(FlowLayoutPanel buttonPanel, Func<Task> onRetry)
        {
            RunOnUi(() =>
            {
                // Walks backwards because RemoveAt shifts later indexes; this drops older retry
                // buttons so repeated failures show only one.
                for (int i = buttonPanel.Controls.Count - 1; i >= 0; i--)
                {
                    if (buttonPanel.Controls[i].Tag as string == "RetryButton")
                    {
                        buttonPanel.Controls.RemoveAt(i);
                    }
                }

                var retryButton = new Button
                {
                    Text = "Try Again",
                    AutoSize = true,
                    Tag = "RetryButton"
                };
                retryButton.Click += async (_, _) =>
                {
                    // Disabled and removed before the retry starts so a double click cannot start
                    // two runs; a later failure adds a fresh button.
                    retryButton.Enabled = false;
                    buttonPanel.Controls.Remove(retryButton);
                    await onRetry();
                };
                buttonPanel.Controls.Add(retryButton);
            });
        }

        /// <summary>
        /// Runs an action on the UI thread, safely. If <paramref name="action"/>
        /// modifies UI elements, it must be executed on the UI thread to avoid
        /// cross-thread exceptions.
        /// </summary>
        /// <param name="action">The action to run on the UI thread. Can be null.</param>
        public void RunOnUi(Action action)
        {
            if (action == null) return;

            // With no handle yet, InvokeRequired cannot marshal, so the action runs inline on the
            // current thread instead.
            if (IsHandleCreated && InvokeRequired)
            {
                // BeginInvoke does not wait for the action to finish; exceptions are swallowed so
                // a closing form cannot crash a background update.
                try { BeginInvoke(action); } catch { }
            }
            else
            {
                try { action(); } catch { }
            }
        }
    }
}
