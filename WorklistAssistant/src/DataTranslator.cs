using System.Collections.Generic;
using System.Linq;

using Radiology.Entities;

namespace WorklistAssistant
{
    /// <summary>
    /// Turns the web service's shapes into the program's own.
    /// </summary>
    public static class DataTranslator
    {
        public static UserData ServiceToBusiness(AssistantMasterUser user)
        {
            if (user == null)
                return null;
            return new UserData
            {
                Id = user.MasterUserId,
                UserName = user.Username,
                AuthString = user.AuthString,
                Users = (user.Users ?? new AssistantRadUser[0]).Select(ServiceToBusiness).ToList(),
            };
        }

        public static RadUser ServiceToBusiness(AssistantRadUser user)
        {
            if (user == null)
                return null;
            return new RadUser
            {
                Id = user.Id,
                UserName = user.Username,
                AuthString = user.AuthString,
                // No address yet: the default one is used until the server redirects.
                Access = new AccessParam { AuthString = user.AuthString },
            };
        }

        /// <summary>
        /// The account's own list (TeamId 0) first, then one entry per reading team, with the counts
        /// of each urgency.
        /// </summary>
        public static List<ReadingInfo> ServiceToBusiness(WorkListInfo info)
        {
            var items = info.Items ?? new WorkListInfoItem[0];
            var result = new List<ReadingInfo> { CountItems(null, items.Where(i => i.TeamId == 0)) };
            foreach (var team in info.Teams ?? new ReadingTeam[0])
                result.Add(CountItems(team, items.Where(i => i.TeamId == team.Id)));
            return result;
        }

        private static ReadingInfo CountItems(ReadingTeam team, IEnumerable<WorkListInfoItem> items)
        {
            return new ReadingInfo
            {
                Team = team,
                CountStat = items.Where(i => i.Status == EmergencyStatus.STAT).Sum(i => i.Count),
                CountUrgent = items.Where(i => i.Status == EmergencyStatus.Urgent).Sum(i => i.Count),
                CountRegular = items.Where(i => i.Status == EmergencyStatus.Regular).Sum(i => i.Count),
            };
        }
    }
}
