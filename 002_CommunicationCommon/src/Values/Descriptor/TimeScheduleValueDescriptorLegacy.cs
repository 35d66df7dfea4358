/*
 * TimeScheduleWindow ties a weekday to the id of another value that holds that window's timespan.
 * TimeScheduleValueDescriptorLegacy uses the ValuePerDay layout and keeps an ordered list of such
 * windows. It also stores every window id in ReferencedIds. GetTimeWindowAsDescriptor wraps one
 * window in a descriptor of its own that carries the parent's permissions, configuration info and
 * category. A client can then be handed a single window instead of the whole schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Api.Requests;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// Defines a timewindow
    /// </summary>
    [Serializable]
    public class TimeScheduleWindow
    {
        /// <summary>
        /// Gets the assigned day
        /// </summary>
        public DayOfWeek Day { get; }

        /// <summary>
        /// Gets the id of the referenced value
        /// </summary>
        public string WindowId { get; }

        /// <summary>
        /// Creates the window
        /// </summary>
        /// <param name="day">the assigned day</param>
        /// <param name="windowId">the string value id of the referenced value holding the actual timespan</param>
        public TimeScheduleWindow(DayOfWeek day,
                                  string windowId)
        {
            Day = day;
            WindowId = windowId;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Prints the day name followed by the id in parentheses, for example Monday (…).
            return $"{Day} ({WindowId})";
        }
    }

    /// <summary>
    /// Represents a time schedule, holding distinct time window definitions for a distinct weekday.
    /// <i>This is the Legacy-Descriptro, the default, newer version, is the non-legacy version, where a seven day entry per day is used instead of a reference-endless list</i>
    /// </summary>
    [Serializable]
    public class TimeScheduleValueDescriptorLegacy : TimeScheduleValueDescriptor
    {
        /// <summary>
        /// Enumerable of referenced values, each defining a window.
        /// Needs to exist in the value manager the descriptor is being attached to.
        /// </summary>
        public IReadOnlyList<TimeScheduleWindow> TimeWindows { get; }

        /// <summary>
        /// Creates the descriptor.
        /// If <c>windows</c> is null, an empty list of windows is used.
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="windows">
        /// Enumerable of referenced values, each defining a window.
        /// Needs to exist in the value manager the descriptor is being attached to.
        /// </param>
        public TimeScheduleValueDescriptorLegacy(string id,
                                                 IReadOnlyList<TimeScheduleWindow> windows) : base(id, TimeScheduleType.ValuePerDay)
        {
            // A null list becomes an empty list and the constructor returns early, so
            // ReferencedIds is not assigned on this path.
            if (windows == null)
            {
                TimeWindows = new List<TimeScheduleWindow>(0);
                return;
            }

            // A non-null list is kept as the same reference passed in.
            TimeWindows = windows;

            // The ids are collected one per window, in list order, with duplicates kept. Two
            // windows pointing at the same id yield two equal entries.
            var ids = new List<string>(windows.Count);
            ids.AddRange(windows.Select(x => x.WindowId));

            ReferencedIds = ids;
        }

        /// <summary>
        /// Encapsulates the window in an object derived by this, so a new descriptor type can be handed to clients to read the value out. Useful if the clients only want to read a single value where they would receive definitions of 28 values instead
        /// </summary>
        /// <param name="window">assigning a string value that describes a windo</param>
        /// <returns>Copy of itself, but with only that single window</returns>
        /// <exception cref="T:System.ArgumentNullException">Will be thrown if window is null</exception>
        public TimeScheduleValueDescriptorLegacy GetTimeWindowAsDescriptor(TimeScheduleWindow window)
        {
            // A null window throws ArgumentNullException. The window is not looked up in
            // TimeWindows, so any window can be wrapped.
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            // The new descriptor takes the window's WindowId as its own id and gets a one-element
            // list. Its ReferencedIds therefore holds only that one id.
            var desc = new TimeScheduleValueDescriptorLegacy(window.WindowId, new List<TimeScheduleWindow> { window });
            // The setters used below are reached through IValueDescriptorWritable, and
            // ConfigurationInfo is read through IValueDescriptor. This is why the two descriptors
            // are cast to interface-typed locals first.
            IValueDescriptorWritable writableDesc = desc;
            IValueDescriptor self = this;

            // Copies the parent's read and write permissions, configuration info and value
            // category. Nothing else from the parent is carried over.
            writableDesc.ReadPermission = ReadPermission;
            writableDesc.WritePermission = WritePermission;
            writableDesc.ConfigurationInfo = self.ConfigurationInfo;
            writableDesc.ValueCategory = ValueCategory;

            return desc;
        }
    }
}
