/*
 * Stores user settings as an observable object; the three boolean properties notify listeners
 * through SetProperty, which raises PropertyChanged only when the new value differs from the
 * stored one.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Microsoft.WIC.WindowsMaster.Common.Models
{
    public class Settings : ObservableObject
    {
        private bool _selfStart;
        private bool _autoUpdate;
        private bool _experienceImprovement;

        public bool SelfStart { get => _selfStart; set => SetProperty(ref _selfStart, value); }
        public bool AutoUpdate { get => _autoUpdate; set => SetProperty(ref _autoUpdate, value); }
        public bool ExperienceImprovement { get => _experienceImprovement; set => SetProperty(ref _experienceImprovement, value); }
        /// <summary>
        /// Unlike the flags, assigning Privacy raises no PropertyChanged event.
        /// </summary>
        public string? Privacy { get; set; }
    }
}
