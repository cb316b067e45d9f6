using System;

namespace Ralmelix.Core
{
    /// <summary>
    /// Static helpers that set the Sentry user before each capture and then start a flush of at
    /// most 2 s.
    /// </summary>
    public class ExceptionManager
    {
        public static void ConfigureUserScope()
        {
            var am = VPNApp.AccountManager;
            var sm = VPNApp.SettingsManager;
            // Leaves the scope untouched while either manager has not been created yet.
            if (am == null || sm == null)
            {
                return;
            }
            // The email is attached only when signed in with a saved account; otherwise only the
            // identifier is sent.
            if (am.IsAuthenticated && sm.Account != null)
            {
                Sentry.SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new Sentry.SentryUser
                    {
                        Id = sm.UniqueIdentifier,
                        Email = am.Account.Email
                    };
                });
            }
            else
            {
                // No account/email — Sentry requires only id.
                Sentry.SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new Sentry.SentryUser
                    {
                        Id = sm.UniqueIdentifier
                    };
                });
            }
        }

        /// <summary>
        /// Adds a breadcrumb (default category "tunnel") that ships with the next captured
        /// event, so a Sentry issue carries the recent context leading up to an error.
        /// </summary>
        public static void Breadcrumb(string message, string category = "tunnel")
        {
            Sentry.SentrySdk.AddBreadcrumb(message, category);
        }

        /// <summary>
		/// Reports an exception to Sentry, attaching the user's unique identifier and
		/// account email (when signed in) so the issue can be correlated back to the
		/// affected user, then starts flushing pending events.
		/// </summary>
		/// <param name="ex">The exception to report.</param>
		public static void CaptureException(Exception ex)
        {
            ConfigureUserScope();
            Sentry.SentrySdk.CaptureException(ex);
            // Start a flush (up to 2 s) without waiting for it to complete.
            Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }

		public static void CaptureExceptionWithExtraData(Exception ex, object extraData)
        {
            ConfigureUserScope();
            // The extras apply to this event's scope only, under the key "data".
            Sentry.SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetExtras(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, object>("data", extraData)
                });
            });
            Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }

		public static void CaptureMessageAsUser(string identifier, string email, string message, object extraData = null)
        {
            ConfigureUserScope();
            if (extraData == null)
            {
                // The user set here overrides the one from ConfigureUserScope for this message
                // only, so a message can be filed under the given identity.
                Sentry.SentrySdk.CaptureMessage(message, scope =>
                {
                    scope.User = new Sentry.SentryUser { Id = identifier, Email = email };
                }, Sentry.SentryLevel.Info);
            }
            else
            {
                Sentry.SentrySdk.CaptureMessage(message, scope =>
                {
                    scope.User = new Sentry.SentryUser { Id = identifier, Email = email };
                    scope.SetExtras(new[]
                    {
                        new System.Collections.Generic.KeyValuePair<string, object>("data", extraData)
                    });
                }, Sentry.SentryLevel.Info);
            }
            Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }

		public static void CaptureMessage(string message, object extraData = null)
        {
            ConfigureUserScope();
            if (extraData == null)
            {
                // Messages are reported at Info level in both branches.
                Sentry.SentrySdk.CaptureMessage(message, Sentry.SentryLevel.Info);
            }
            else
            {
                Sentry.SentrySdk.CaptureMessage(message, scope =>
                {
                    scope.SetExtras(new[]
                    {
                        new System.Collections.Generic.KeyValuePair<string, object>("data", extraData)
                    });
                }, Sentry.SentryLevel.Info);
            }
            Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }
    }
}
