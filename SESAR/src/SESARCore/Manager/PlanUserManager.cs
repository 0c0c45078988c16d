/*
 * Stores the directory users of an instance, each with its plan, in the PlanUsers collection. The
 * user object is kept as JSON, and the mail is stored in lower case as the lookup key, so updates
 * and removals by mail ignore case. Every query is limited to the ConfigName of the instance.
 * Errors come back as exceptions instead of being thrown, and the read method returns null on
 * failure.
 */
using Microsoft.Graph;
using MongoDB.Driver;
using Newtonsoft.Json;
using SESAR.Models;
using SESARCore.Config;
using SESARCore.Models.Data;
using System;
using System.Collections.Generic;

namespace SESARCore.Manager
{
    /// <summary>The directory users of the instance with their plan (collection PlanUsers).</summary>
    public class PlanUserManager : BaseManager
    {
        private const string CollectionName = "PlanUsers";

        public PlanUserManager(BaseSESARConfig instance) : base(instance)
        {
        }

        public Exception AddPlanUser(PlanUser user)
        {
            try
            {
                Collection<PlanUserDBObj>(CollectionName).InsertOne(new PlanUserDBObj
                {
                    Id = Guid.NewGuid(),
                    ConfigName = ConfigName,
                    Mail = user.User?.Mail?.ToLowerInvariant(),
                    PlanId = user.PlanId,
                    UserJson = JsonConvert.SerializeObject(user.User)
                });
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>Sets the plan of the user of this mail (case ignored).</summary>
        public Exception UpdatePlanUserPlanId(string planId, string mail)
        {
            try
            {
                string key = mail?.ToLowerInvariant();
                // UpdateMany changes every document of this ConfigName with that mail, so
                // duplicate entries all get the new plan.
                Collection<PlanUserDBObj>(CollectionName).UpdateMany(u => u.ConfigName == ConfigName && u.Mail == key, Builders<PlanUserDBObj>.Update.Set(u => u.PlanId, planId));
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>Removes the stored users whose mail (case ignored) is none of the given users'.</summary>
        public Exception RemoveOtherPlanUsers(List<PlanUser> users)
        {
            try
            {
                List<string> keys = users.ConvertAll(u => u.User?.Mail?.ToLowerInvariant());
                // An empty list deletes every user of this ConfigName. A user without a mail adds
                // null to the keys list.
                Collection<PlanUserDBObj>(CollectionName).DeleteMany(u => u.ConfigName == ConfigName && !keys.Contains(u.Mail));
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>Every stored user (an empty list when there is none).</summary>
        public List<PlanUser> GetAllPlanUsers(out Exception error)
        {
            error = null;
            try
            {
                List<PlanUser> users = new List<PlanUser>();
                foreach (PlanUserDBObj doc in Collection<PlanUserDBObj>(CollectionName).Find(u => u.ConfigName == ConfigName).ToList())
                {
                    // A null UserJson is deserialized from "null" and gives a null User. On error
                    // the method returns null, not an empty list.
                    users.Add(new PlanUser(JsonConvert.DeserializeObject<User>(doc.UserJson ?? "null"), doc.PlanId));
                }
                return users;
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }
    }
}
