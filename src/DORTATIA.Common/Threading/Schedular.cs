/*
 * Runs schedule items whose cron-like fields match the current local minute. Start creates a Timer
 * that fires at once and then every 30 seconds. Each tick copies the item set and calls IsMatch on
 * each item, which remembers the last minute it saw, so only the first tick in a minute can match.
 * A matching item runs on the timer thread unless it is SingleInstance and marked Executing. Its
 * Executing flag is cleared afterward even if Execute throws, and the exception is logged when
 * Logger is set.
 */
namespace QuaraNo.Common.Threading
{
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// One bit per schedule field. GetReq adds the bits of required fields and IsMatch adds the
    /// bits of matching fields; an item matches only when the two sums are equal.
    /// </summary>
    [Flags]
    enum eScheduleMatches
    {
        year = 1,
        month = 2,
        day = 4,
        hour = 8,
        minute = 16,
        dayofweek = 32
    }


    public class Schedular
    {

        public ILogger Logger { get; set; } = null;

        protected HashSet<SchedularItem> _scheduleList = new HashSet<SchedularItem>();
        protected DateTime _ScheduleLastRun = DateTime.MinValue;
        protected System.Threading.Timer _scheduleTimer;


        const int TimeoutInSeconds = 30; // check twice a minute, so a late tick misses no minute

        public Schedular() { }

        public virtual void Add(SchedularItem item)
        {
            this._scheduleList.Add(item);
        }

        public virtual void Start()
        {
            // The period is 30 × 1000 = 30000 ms. Timer callbacks run on thread-pool threads and a
            // tick does not wait for the previous one, so two ticks can run items at the same
            // time.
            var timeout = TimeoutInSeconds * 1000;
            this._scheduleTimer = new System.Threading.Timer(
                TimerCall
                , null // state object
                , 0 // due time 
                , timeout // period
                );
        }

        /// <summary>
        /// Start must have run first, since _scheduleTimer is only assigned there; the timer is
        /// paused, not disposed.
        /// </summary>
        public virtual void Stop()
        {
            // stop the timer
            this._scheduleTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        
        protected virtual void TimerCall(object state)
        {
            // Local time, so schedule fields are compared against the machine's time zone.
            var now = _ScheduleLastRun = DateTime.Now;
           
            // The copy keeps an Add during a tick from changing the collection while it is being
            // enumerated.
            this.ExecuteScheduledItems(now, this._scheduleList.ToList());

        }

        protected virtual void ExecuteScheduledItems(DateTime triggerMoment, List<SchedularItem> ScheduleItems)
        {

            // IsMatch is evaluated first, so a SingleInstance item that is skipped still records
            // this minute and will not run on the minute's second tick.
            foreach (var it in ScheduleItems)
            {

                // a single instance item that still runs is skipped, and keeps its Executing flag
                if (it.IsMatch(triggerMoment) && !(it.SingleInstance && it.Executing))
                {

                    try { it.Execute(triggerMoment); }
                    catch (Exception ex)
                    {
                        if (it != null) Logger?.LogError(ex, "Exception in executing scheduled task '{Sc}'", it);
                        else Logger?.LogError(ex, "Exception in executing scheduled task: {ExMessage}", ex.Message);
                    }
                    finally
                    {
                        // Runs after each executed item, so with the base Execute the flag is true
                        // only while Execute runs; a skipped item never reaches this.
                        it.ResetExecuting();
                    }
                }
            }

        }
    }

    public class SchedularItem
    {
        public virtual bool SingleInstance { get; set; } = false;

        public SchedularItem()
        {
        }

        public virtual bool Executing { get; private set; } = false;


        /// <summary>
        /// Each field holds -1 when unset and ignored, -2 for "*" (required but always matching),
        /// or the exact value to match. For example, SetHour("3") and SetMinute("0") alone give req
        /// = 8 + 16 = 24, matching once at 03:00 every day.
        /// </summary>
        int _year = -1;
        int _month = -1;
        int _day = -1;
        int _hour = -1;
        int _minute = -1;
        int _dayofweek = -1;

        string _lastmatch = string.Empty;
        
        string _lastExecuted = string.Empty;

        /// <summary>
        /// Non-numeric text makes Convert.ToInt32 throw FormatException, and negative numbers are
        /// rejected here, so the result is -2 or at least 0.
        /// </summary>
        protected virtual int GetValue(string val)
        {
            int value = -1;
            if (val == "*") value = -2;
            else
            {
                value = Convert.ToInt32(val);
                if (value < 0) throw new Exception(string.Format("Incorrect value ({0})", val));
            }

            return value;
        }
        public virtual void SetYear(string val)
        {
            this._year = GetValue(val);
            if (this._year < -2 || this._year > 9999) throw new Exception("Incorrect value for year");
        }
        public virtual void SetMonth(string val)
        {
            this._month = GetValue(val);
            if (_month < -2 || _month > 12 || _month == 0) throw new Exception("Incorrect value for month");
        }
        public virtual void SetDay(string val)
        {
            this._day = GetValue(val);
            if (_day < -2 || _day > 31 || _day == 0) throw new Exception("Incorrect value for day");
        }
        public virtual void SetHour(string val)
        {
            this._hour = GetValue(val);
            if (_hour < -2 || _hour > 24) throw new Exception("Incorrect value for hour");
        }
        public virtual void SetMinute(string val)
        {
            this._minute = GetValue(val);
            if (_minute < -2 || _minute > 59) throw new Exception("Incorrect value for minute");
        }
        public virtual void SetDayOfWeek(string val)
        {
            this._dayofweek = GetValue(val);
            // Day of week accepts 1 to 7. IsMatch compares it modulo 7 with DayOfWeek, so 7 means
            // Sunday (0) and 1 means Monday.
            if (_dayofweek < -2 || _dayofweek > 7 || _dayofweek == 0) throw new Exception("Incorrect value for day of week");
        }

        /// <summary>
        /// Adds the bit of every field that is "*" or set to a value. If no field is set, req is 0,
        /// and IsMatch then never reports a match.
        /// </summary>
        protected virtual int GetReq()
        {
            int req = 0;
            if (this._year == -2 || this._year > -1) req += (int)eScheduleMatches.year;
            if (this._month == -2 || this._month > -1) req += (int)eScheduleMatches.month;
            if (this._day == -2 || this._day > -1) req += (int)eScheduleMatches.day;
            if (this._hour == -2 || this._hour > -1) req += (int)eScheduleMatches.hour;
            if (this._minute == -2 || this._minute > -1) req += (int)eScheduleMatches.minute;
            if (this._dayofweek == -2 || this._dayofweek > -1) req += (int)eScheduleMatches.dayofweek;
            return req;
        }

        public virtual bool IsMatch(DateTime current)
        {
            var isMatch = false;
            // check if we have a match, if we already matched, we cannot again
            // avoids executing commands mulitple times
            var matchkey = current.ToString("yyyyMMddHHmm");
            // The key is the moment formatted to the minute. A second tick in the same minute sees
            // an equal key and returns false without checking fields, and the key is stored
            // whether or not this call matched.
            if (this._lastmatch != matchkey)
            {
                var req = GetReq(); // required matches for hitting a time schedule
                int matches = 0; // verify total matches

                if (this._year == -2 || (this._year > -1 && current.Year == this._year)) matches += (int)eScheduleMatches.year;
                if (this._month == -2 || (this._month > -1 && current.Month == this._month)) matches += (int)eScheduleMatches.month;
                if (this._day == -2 || (this._day > -1 && current.Day == this._day)) matches += (int)eScheduleMatches.day;
                if (this._hour == -2 || (this._hour > -1 && current.Hour == this._hour)) matches += (int)eScheduleMatches.hour;
                if (this._minute == -2 || (this._minute > -1 && current.Minute == this._minute)) matches += (int)eScheduleMatches.minute;
                if (this._dayofweek == -2 || (this._dayofweek > -1 && (int)current.DayOfWeek == this._dayofweek % 7)) matches += (int)eScheduleMatches.dayofweek;

                if (req > 0)
                    isMatch = (matches == req);
                this._lastmatch = matchkey;
            }
            return isMatch;
        }

        public virtual void ResetExecuting()
        {
            this.Executing = false;
        }

        public virtual void Execute(DateTime moment)
        {
            // The base Execute only marks the item Executing and records the local minute in
            // _lastExecuted. A SingleInstance item that is already Executing returns unchanged.
            if (SingleInstance && this.Executing) { return; }
            this.Executing = true;
            this._lastExecuted = DateTime.Now.ToString("yyyyMMddHHmm");
        }

    }
}
