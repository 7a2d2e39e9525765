using System;
using System.Collections.Generic;
using BelneLia.RALLAREX.ScheduleTimer;
using BelneLia.RALLAREX.XmlOperation;

namespace ScheduleTimerStart
{
    /// <summary>
    /// Does the Windows service's part: creates the timers of one upload type (EMAIL, SFTP, HTTP,
    /// HTTPS), or the mail server side (server), lets them run, and disposes of them on a line on
    /// standard input or at its end.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            List<ScheduleTimer> timers;
            UploadToolType type;
            if (args.Length == 1 && args[0].Equals("server", StringComparison.OrdinalIgnoreCase))
            {
                EmailTimer server = new EmailTimer(false);
                server.InitializeTimer(UploadInterval.WhenEvent, 0, DateTime.Now.DayOfWeek, DateTime.Now.Day, 0, DateTime.Now);
                // Polls on every tick, not only on the first one.
                server.Interval = server.Interval;
                timers = new List<ScheduleTimer> { server };
            }
            else if (args.Length == 1 && Enum.TryParse(args[0], true, out type) && Enum.IsDefined(typeof(UploadToolType), type))
            {
                timers = TimerFactory.CreateTimers(type);
            }
            else
            {
                Console.Error.WriteLine("usage: BelneLia.RALLAREX.ScheduleTimer.Start.exe EMAIL|SFTP|HTTP|HTTPS|server");
                return 2;
            }
            Console.WriteLine("Started {0} timer(s) in {1}; a line on standard input stops them.", timers.Count, AppDomain.CurrentDomain.BaseDirectory);
            Console.ReadLine();
            TimerFactory.Dispose(timers);
            return 0;
        }
    }
}
