/*
 * Drives LicenseManagementDialog against the shared LicensingFixture, whose licence service points
 * at the fixture's refusing server. The constructor calls BeginTest to give each test fresh local
 * data, and Dispose calls EndTest. The dialog's private controls are read by reflection. The
 * activation test installs a queuing synchronization context around the click. The continuation
 * after the awaited server call is then run on this test's thread, by a loop that pumps the queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ViewSync.Licensing;
using Xunit;

namespace ViewSync.Tests
{
    [Collection("Licensing")]
    public class LicenseManagementDialogTests : IDisposable
    {
        private readonly LicensingFixture _licensing;

        /// <summary>
        /// xUnit passes in the one fixture instance shared by every test class in the "Licensing"
        /// collection.
        /// </summary>
        public LicenseManagementDialogTests(LicensingFixture licensing)
        {
            _licensing = licensing;
            licensing.BeginTest();
        }

        public void Dispose()
        {
            _licensing.EndTest();
        }

        [Fact]
        public void TierShowsTrialForANewUserAndFreeOnceTheTrialIsOver()
        {
            // The first case, 30 trial days, must show TRIAL with 30 days remaining. The second,
            // 0, must show FREE with "Trial expired.". Each pass calls Initialize again before
            // building its dialog.
            foreach (var (trialDays, tier, description) in new[] { (30, "TRIAL", "30 day(s) remaining"), (0, "FREE", "Trial expired.") })
            {
                _licensing.Initialize(trialDays);
                // As About_Command opens it.
                using (var dialog = new LicenseManagementDialog(ViewSyncLicenseService.LicenseManager))
                {
                    Assert.Equal(tier, Field<Label>(dialog, "_tierValueLabel").Text);
                    Assert.Contains(description, Field<Label>(dialog, "_tierDescriptionLabel").Text);
                }
            }
        }

        [Fact]
        public void ActivateAnswersAnEmptyKeyAndShowsTheServersRefusal()
        {
            _licensing.Initialize(0);
            using (var dialog = new LicenseManagementDialog(ViewSyncLicenseService.LicenseManager))
            {
                dialog.Show();
                var key = Field<TextBox>(dialog, "_licenseKeyTextBox");
                var activate = Field<Button>(dialog, "_activateButton");
                var status = Field<Label>(dialog, "_statusLabel");

                // A whitespace-only key counts as empty and is answered with a prompt, checked
                // right after the click with no waiting.
                key.Text = "   ";
                activate.PerformClick();
                Assert.Equal("Please enter a license key.", status.Text);

                key.Text = "ABCD-EFGH-1234";
                var context = new QueuedContext();
                SynchronizationContext previous = SynchronizationContext.Current;
                // The context is current only for the click, so the async handler captures it at
                // its await. It is restored at once so that no other code posts to it.
                SynchronizationContext.SetSynchronizationContext(context);
                activate.PerformClick();
                SynchronizationContext.SetSynchronizationContext(previous);
                // The click awaits the server; the rest of the handler runs here once the answer is posted back.
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                // Pumps posted continuations until the status text changes from the empty-key
                // prompt or 5 seconds pass. An unchanged prompt means the handler has not finished
                // yet.
                while (status.Text == "Please enter a license key." && DateTime.UtcNow < deadline)
                {
                    if (context.Posted.TryDequeue(out Action posted))
                    {
                        posted();
                    }
                    Thread.Sleep(10);
                }

                // After the refusal, the licence is unchanged, the button is enabled again, the
                // tier stays FREE and no key file is written.
                Assert.StartsWith("The license server refused the key: key ending '1234'", status.Text);
                Assert.False(dialog.LicenseChanged);
                Assert.True(activate.Enabled);
                Assert.Equal("FREE", Field<Label>(dialog, "_tierValueLabel").Text);
                Assert.False(File.Exists(_licensing.KeyFile));
                dialog.Close();
            }
        }

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts to the thread that first created a control in the
        /// process, which may be another test's thread, so the click's continuation is queued for this test.
        /// </summary>
        private sealed class QueuedContext : SynchronizationContext
        {
            /// <summary>
            /// Post may be called from whichever thread completes the server call, so the queue
            /// must allow concurrent use.
            /// </summary>
            public readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                Posted.Enqueue(() => callback(state));
            }
        }

        private static T Field<T>(Form form, string name)
        {
            // Reads a private instance field by name. If the field is renamed, GetField returns
            // null and the call throws NullReferenceException.
            return (T)typeof(LicenseManagementDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }
    }
}
