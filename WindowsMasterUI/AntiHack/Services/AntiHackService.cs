/*
 * Holds the rule list that AntiHackHomePage shows and applies. Rules is empty until InitModelData
 * runs; each call replaces it with a new GetAntiHackRuleSets result.
 */
using Microsoft.WIC.WindowsMaster.Common.Models;
using System.Collections.Generic;

namespace Microsoft.WIC.WindowsMaster.AntiHack.Services
{
    /// <summary>
    /// The anti-hack data that the anti-hack page shows.
    /// </summary>
    public class AntiHackService
    {
        private readonly AntiHackRuleSets _antiHackRuleSets;

        public AntiHackService(AntiHackRuleSets antiHackRuleSets)
        {
            _antiHackRuleSets = antiHackRuleSets;
        }

        public IReadOnlyList<AntiHackRuleSetting> Rules { get; private set; } = new List<AntiHackRuleSetting>();

        public void InitModelData()
        {
            Rules = _antiHackRuleSets.GetAntiHackRuleSets();
        }
    }
}
