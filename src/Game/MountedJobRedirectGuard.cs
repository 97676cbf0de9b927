/*
 * Lets code mark a stretch of work as running on behalf of a token object, so that other code on
 * the same thread can ask IsActive(token) while it runs. RunGuarded keeps a count per token, which
 * allows nested calls with the same token. The count goes up before the action runs and comes back
 * down in a finally block, so it is undone even if the action throws. The dictionary is
 * thread-static, so each thread has its own set of tokens.
 */
using System;
using System.Collections.Generic;

namespace Riding.Game
{
    public static class MountedJobRedirectGuard
    {
        /// <summary>
        /// Stays null until first needed and is reset to null once the last token leaves.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<object, int> activeTokens;

        public static bool IsActive(object token)
        {
            return token != null
                && activeTokens != null
                && activeTokens.ContainsKey(token);
        }

        public static void RunGuarded(object token, Action action)
        {
            if (action == null)
            {
                return;
            }

            // A null token cannot be a dictionary key, so the action runs without being marked.
            if (token == null)
            {
                action();
                return;
            }

            if (activeTokens == null)
            {
                activeTokens = new Dictionary<object, int>();
            }

            // TryGetValue leaves currentCount at 0 when the token is absent, so the first entry
            // stores 1 and a nested entry stores 2.
            activeTokens.TryGetValue(token, out int currentCount);
            activeTokens[token] = currentCount + 1;

            try
            {
                action();
            }
            finally
            {
                if (activeTokens != null && activeTokens.TryGetValue(token, out currentCount))
                {
                    // When nested, only one level is unwound, so the outer call still sees
                    // IsActive as true.
                    if (currentCount > 1)
                    {
                        activeTokens[token] = currentCount - 1;
                    }
                    else
                    {
                        activeTokens.Remove(token);
                        if (activeTokens.Count == 0)
                        {
                            activeTokens = null;
                        }
                    }
                }
            }
        }
    }
}
