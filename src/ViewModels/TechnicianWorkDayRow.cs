/*
 * Holds one weekday's schedule row for a technician, namely a label, whether they work that day,
 * and start and end times kept as display text, with change notifications so bound views refresh.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Services;
using System.Windows;

namespace SalonManagement.ViewModels
{
    public partial class TechnicianWorkDayRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public DayOfWeek Day { get; set; }
        /// <summary>
        /// The toolkit generates a public DayLabel property from this field that raises
        /// PropertyChanged.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _dayLabel = string.Empty;
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _working = true;
        /// <summary>
        /// Times stay unparsed strings here, so a new row starts as working from 9:00 AM to 7:00
        /// PM.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _openText = "9:00 AM";
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _closeText = "7:00 PM";
    }
}
