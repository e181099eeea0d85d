using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Linq;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent a current logged in application used while K2 authentication
    /// </summary>
    public class K2App
    {
        /// <summary>
        /// Gets the name that identify the shared application
        /// </summary>
        public string name { get; internal set; } = "";

        /// <summary>
        /// Gets the user names list and expiry of sessions logged in with this application.
        /// </summary>
        public ICollection<K2AppUser> users { get; private set; }

        /// <summary>
        /// Purge shared users list using expiry date
        /// </summary>
        /// <param name="ToBeRenewed">User name in case of renew session expiry</param>
        /// <returns>True if a user session expiry is renewed with success</returns>
        private bool PurgeExpired(string ToBeRenewed)
        {
            // Returns true only when ToBeRenewed is already in the list, so the caller can skip
            // adding a duplicate.
            bool answer = false;

            if (users != null)
            {
                // Reverse buffers a copy of the list, so removing entries inside the loop does not
                // break the enumeration.
                foreach (var user in users.Reverse<K2AppUser>())
                {
                    // A matching user is renewed even if its session has already expired, and
                    // every entry with that name is renewed.
                    if (user.name == ToBeRenewed)
                    {
                        user.Renew();
                        answer = true;
                    }
                    else if (user.expiry < DateTime.Now)
                    {
                        users.Remove(user);
                    }
                }
            }
            return answer;
        }

        /// <summary>
        /// Add new user in the list
        /// </summary>
        /// <param name="User">User name to add</param>
        /// <param name="MaxUsers">Max of allowed users for the requests application signature</param>
        /// <returns>True if user is added with success</returns>
        internal bool User(string User, int MaxUsers)
        {
            // Expired sessions are purged before the limit is checked, so they free their slots
            // for the new user.
            if (PurgeExpired(User))
            {
                return true;
            }
            // With MaxUsers 3 and three live sessions a new user is refused; a null list with
            // MaxUsers 0 or less is also refused.
            if ((users != null && users.Count < MaxUsers) || (users == null && MaxUsers > 0))
            {
                var AppUser = new K2AppUser { name = User };
                if (AppUser != null)
                {
                    if (users != null)
                    {
                        // Append and ToList build a new list, which replaces the previous
                        // collection instance.
                        users = users.Append(AppUser).ToList();
                    }
                    else
                    {
                        users = new List<K2AppUser> { AppUser };
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Remove user from list
        /// </summary>
        /// <param name="User">User name to remove</param>
        internal void Remove(string User)
        {
            if (users != null)
            {
                // Iterates a buffered copy so every entry with this name, including duplicates,
                // can be removed.
                foreach (var user in users.Reverse<K2AppUser>())
                {
                    if (user.name == User)
                    {
                        users.Remove(user);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Represent a logged in user 
    /// </summary>
    public class K2AppUser
    {
        /// <summary>
        /// Gets the user name for the application
        /// </summary>
        public string name { get; internal set; } = "";

        /// <summary>
        /// Gets the session expiry date and time (by default 4 hours in the future).
        /// </summary>
        public DateTime expiry { get; private set; } = DateTime.Now.AddHours(4);

        /// <summary>
        /// Renew shared user session expiry date and time.
        /// </summary>
        internal void Renew()
        {
            expiry = DateTime.Now.AddHours(4);
        }
    }
}
