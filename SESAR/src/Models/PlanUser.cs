
/*
 * Pairs a Microsoft Graph user with a plan identifier; the empty constructor leaves both
 * properties unset.
 */
using Newtonsoft.Json;
using Microsoft.Graph;

namespace SESAR.Models
{
    public class PlanUser
    {
        public User User { get; set; }
        public string PlanId { get; set; }

        public PlanUser()
        {
        }

        public PlanUser(User user, string planId)
        {
            User = user;
            PlanId = planId;
        }
    }
}
