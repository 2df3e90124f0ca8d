using System;

namespace IBardCoreStructure.DataElements
{
    /// <summary>
    /// The legacy schedule: a grid of the hours of a day by the days of a week (day 0 is Sunday,
    /// as in DayOfWeek); a set cell means a backup runs in that hour of that day.
    /// </summary>
    [Serializable]
    public class BaseScheduleData : ICloneable
    {
        private const int HoursInDay = 24;
        private const int DaysInWeek = 7;

        private bool[,] grid = new bool[HoursInDay, DaysInWeek];

        public int Hours
        {
            get { return HoursInDay; }
        }

        public int Days
        {
            get { return DaysInWeek; }
        }

        public long ProfileId { get; set; }
        public string UserFriendlyName { get; set; }

        public bool this[int hour, DayOfWeek day]
        {
            get { return this[hour, (int)day]; }
            set { this[hour, (int)day] = value; }
        }

        public bool this[int hour, int day]
        {
            get
            {
                CheckCell(hour, day);
                return grid[hour, day];
            }
            set
            {
                CheckCell(hour, day);
                grid[hour, day] = value;
            }
        }

        public object Clone()
        {
            BaseScheduleData clone = (BaseScheduleData)MemberwiseClone();
            clone.grid = (bool[,])grid.Clone();
            return clone;
        }

        private void CheckCell(int hour, int day)
        {
            if (hour < 0 || hour >= Hours)
            {
                throw new ArgumentOutOfRangeException("hour");
            }
            if (day < 0 || day >= Days)
            {
                throw new ArgumentOutOfRangeException("day");
            }
        }
    }
}
