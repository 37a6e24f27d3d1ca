/*
 * Stand-in for the FluentScheduler package, which is not served. It holds only what the Worker
 * calls: a job added with ToRunNow().AndEvery(n).Minutes() runs once when the manager starts and
 * then every n minutes on a timer, and JobStart is raised before each run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FluentScheduler
{
    public static class JobManager
    {
        private static readonly List<(Action Job, Schedule Schedule)> jobs = new List<(Action, Schedule)>();
        private static readonly List<Timer> timers = new List<Timer>();

        public static event Action<JobStartInfo> JobStart;

        public static void Initialize()
        {
            lock (jobs)
            {
                timers.ForEach(timer => timer.Dispose());
                timers.Clear();
                jobs.Clear();
            }
        }

        public static void AddJob(Action job, Action<Schedule> schedule)
        {
            var jobSchedule = new Schedule();
            schedule(jobSchedule);
            lock (jobs)
            {
                jobs.Add((job, jobSchedule));
            }
        }

        public static void Start()
        {
            lock (jobs)
            {
                foreach (var (job, schedule) in jobs)
                {
                    var dueTime = schedule.RunNow ? TimeSpan.Zero : schedule.Interval;
                    timers.Add(new Timer(_ => Run(job), null, dueTime, schedule.Interval));
                }
            }
        }

        private static void Run(Action job)
        {
            JobStart?.Invoke(new JobStartInfo());
            job();
        }
    }

    /// <summary>
    /// Carries no data in this stub, unlike FluentScheduler, whose JobStartInfo gives the job's
    /// name and start time.
    /// </summary>
    public class JobStartInfo
    {
    }

    public class Schedule
    {
        internal bool RunNow { get; private set; }
        internal TimeSpan Interval { get; set; } = Timeout.InfiniteTimeSpan;

        public Schedule ToRunNow()
        {
            RunNow = true;
            return this;
        }

        public TimeUnit AndEvery(int interval)
        {
            return new TimeUnit(this, interval);
        }
    }

    public class TimeUnit
    {
        private readonly Schedule _schedule;
        private readonly int _interval;

        internal TimeUnit(Schedule schedule, int interval)
        {
            _schedule = schedule;
            _interval = interval;
        }

        public void Minutes()
        {
            _schedule.Interval = TimeSpan.FromMinutes(_interval);
        }
    }
}
