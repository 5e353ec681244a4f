/*
 * Reads the AntiHackSettings preference from UserProfileService and returns a new list built from
 * each stored rule's Clone().
 */
using Microsoft.WIC.WindowsMaster.Common;
using Microsoft.WIC.WindowsMaster.Common.Models;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.WIC.WindowsMaster.AntiHack
{
    /// <summary>
    /// The anti-hack rules of the AntiHackSettings preferences.
    /// </summary>
    public class AntiHackRuleSets
    {
        private readonly UserProfileService _userProfileService;

        public AntiHackRuleSets(UserProfileService userProfileService)
        {
            _userProfileService = userProfileService;
        }

        public IReadOnlyList<AntiHackRuleSetting> GetAntiHackRuleSets()
        {
            // If there is no AntiHackSettings, or it has no rule list, the result is an empty
            // list, not null.
            return _userProfileService.Get<AntiHackSettings>()?.AntiHackRuleSets?.Select(x => x.Clone()).ToList()
                ?? new List<AntiHackRuleSetting>();
        }
    }
}
