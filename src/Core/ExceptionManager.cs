/*
 * Reports exceptions and messages to Sentry with a user identity drawn from VPNApp's account and
 * settings managers. Every capture method first calls ConfigureUserScope to refresh the user on
 * the global scope, then captures, optionally attaching one extra value under the key "data", and
 * then starts a flush bounded to two seconds.
 */
using Sentry;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Ralmelix.Core
{
    public class ExceptionManager
    {
        public static void ConfigureUserScope()
        {
            var am = VPNApp.AccountManager;
            var sm = VPNApp.SettingsManager;

            // If either manager is still null, the scope is left unchanged, so events keep
            // whatever user was set before.
            if (am != null && sm != null)
            {
                // The email is attached only when the account manager reports authentication and
                // settings hold an account; otherwise the user is identified by the unique
                // identifier alone.
                if (am.IsAuthenticated && sm.Account != null)
                {
                    SentrySdk.ConfigureScope(scope =>
                    {
                        scope.User = new SentryUser
                        {
                            Id = sm.UniqueIdentifier,
                            Email = am.Account.Email,
                        };
                    });
                }
                else
                {
                    SentrySdk.ConfigureScope(scope =>
                    {
                        scope.User = new SentryUser
                        {
                            Id = sm.UniqueIdentifier
                        };
                    });
                }
            }
        }

        /// <summary>
        /// Adds a breadcrumb to the current Sentry scope.
        /// Breadcrumbs appear as a trail of events on any subsequent captured exception.
        /// </summary>
        public static void Breadcrumb(string message, String category = "tunnel")
        {
            SentrySdk.AddBreadcrumb(message: message, category: category);
        }

        public static void CaptureException(Exception ex)
        {
            ExceptionManager.ConfigureUserScope();
            SentrySdk.CaptureException(ex);
            // The flush task is not awaited, so this method returns without waiting for delivery;
            // the two-second limit only caps the flush itself.
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Captures an exception with extra data attached
        /// </summary>
        public static void CaptureExceptionWithExtraData(Exception ex, object extraData)
        {
            ExceptionManager.ConfigureUserScope();

            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetExtras(new[] { new KeyValuePair<string, object>("data", extraData) });
            });
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }

        public static void CaptureMessageAsUser(string identifier, string email, string message, object extraData = null)
        {
            ExceptionManager.ConfigureUserScope();

            if (extraData == null)
            {
                // This per-event scope callback runs after ConfigureUserScope, so the given
                // identifier and email replace the global user for this message only.
                SentrySdk.CaptureMessage(message, scope => scope.User = new SentryUser
                {
                    Id = identifier,
                    Email = email,
                });
            }
            else
            {
                SentrySdk.CaptureMessage(message, scope =>
                {
                    scope.User = new SentryUser
                    {
                        Id = identifier,
                        Email = email,
                    };
                    scope.SetExtras(new[] { new KeyValuePair<string, object>("data", extraData) });
                });
            }
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }

        public static void CaptureMessage(string message, object extraData = null)
        {
            ExceptionManager.ConfigureUserScope();

            if (extraData == null)
            {
                // Without a callback, this message carries whatever user ConfigureUserScope set on
                // the global scope.
                SentrySdk.CaptureMessage(message);
            }
            else
            {
                SentrySdk.CaptureMessage(message, scope =>
                {
                    scope.SetExtras(new[] { new KeyValuePair<string, object>("data", extraData) });
                });
            }
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }
    }
}
