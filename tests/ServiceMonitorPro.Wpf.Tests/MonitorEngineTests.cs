/*
 * Drives MonitorEngine through real timed passes against the service file that TestEnvironment
 * writes. The tests check the restart of a stopped service, failure counting, the schedule gate,
 * Start and Stop state events, and the SynchronizationContext that events are posted to. Each test
 * builds an engine, attaches handlers and calls Start. It then waits on ServicesUpdated for the
 * end of the first pass before it calls Stop and reads results.
 */
using ServiceMonitorPro.Wpf.Models;
using ServiceMonitorPro.Wpf.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace ServiceMonitorPro.Wpf.Tests
{
    public class MonitorEngineTests
    {
        /// <summary>
        /// Builds an engine that watches the named services, each first marked "Stopped", with a
        /// one-second interval; the schedule, list and interval are all set before a test calls
        /// Start.
        /// </summary>
        private static MonitorEngine NewEngine(MonitorSchedule schedule, params string[] serviceNames)
        {
            // Made where no SynchronizationContext is set, so events are raised on the pass thread
            // in order, as they are for a program without a UI thread.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            MonitorEngine engine = new MonitorEngine(new WindowsServiceManager());
            // Restoring the previous context keeps the null setting from leaking into the rest of
            // the test thread.
            SynchronizationContext.SetSynchronizationContext(previous);
            List<ServiceItem> services = new List<ServiceItem>();
            foreach (string name in serviceNames)
                services.Add(new ServiceItem { ServiceName = name, Status = "Stopped" });
            engine.SetSchedule(schedule);
            engine.SetMonitoredServices(services);
            engine.SetIntervalSeconds(1);
            return engine;
        }

        [Fact]
        public void PassRestartsAStoppedServiceAndCountsAFailedStart()
        {
            // W32Time has three fields and can start; Fax carries a fourth field, "Disabled",
            // which the asserts expect to make its start fail.
            using (TestEnvironment env = new TestEnvironment("W32Time\tWindows Time\tStopped", "Fax\tFax\tStopped\tDisabled"))
            {
                MonitorEngine engine = NewEngine(new MonitorSchedule(), "W32Time", "Fax");
                List<string> recovered = new List<string>();
                List<string> failed = new List<string>();
                List<string> errors = new List<string>();
                ManualResetEvent updated = new ManualResetEvent(false);
                engine.ServiceRecovered += delegate(object s, ServiceItem item) { recovered.Add(item.ServiceName); };
                engine.ServiceFailed += delegate(object s, ServiceItem item) { failed.Add(item.ServiceName); };
                engine.ErrorRaised += delegate(object s, string message) { errors.Add(message); };
                engine.ServicesUpdated += delegate(object s, EventArgs e) { updated.Set(); };

                engine.Start();
                // Waits for the first finished pass; the ten-second limit keeps a stuck engine
                // from hanging the test, and the lists are read only after Stop.
                Assert.True(updated.WaitOne(TimeSpan.FromSeconds(10)));
                engine.Stop();

                Assert.Equal(new[] { "W32Time" }, recovered);
                Assert.Equal(new[] { "Fax" }, failed);
                // Exactly one error is raised for the pass, and it names Fax.
                Assert.Contains("Fax", Assert.Single(errors));
                Assert.True(engine.LastCheckTime.HasValue);
                List<ServiceItem> snapshot = engine.GetMonitoredServicesSnapshot();
                // The snapshot keeps the order given to SetMonitoredServices: W32Time first, then
                // Fax.
                Assert.Equal("Running", snapshot[0].Status);
                Assert.Equal(0, snapshot[0].FailureCount);
                Assert.Equal(1, snapshot[1].FailureCount);
                // The restart is written through to the service file, not just to the in-memory
                // item.
                Assert.Contains("W32Time\tWindows Time\tRunning", env.ReadServiceFile());
            }
        }

        [Fact]
        public void NothingIsDoneOutsideTheSchedule()
        {
            using (TestEnvironment env = new TestEnvironment("W32Time\tWindows Time\tStopped"))
            {
                MonitorSchedule never = new MonitorSchedule
                {
                    Monday = false, Tuesday = false, Wednesday = false, Thursday = false,
                    Friday = false, Saturday = false, Sunday = false
                };
                MonitorEngine engine = NewEngine(never, "W32Time");
                ManualResetEvent updated = new ManualResetEvent(false);
                engine.ServicesUpdated += delegate(object s, EventArgs e) { updated.Set(); };

                engine.Start();
                // With a one-second interval, 2.5 seconds leave room for passes, yet none may
                // raise ServicesUpdated because no day is enabled.
                Assert.False(updated.WaitOne(TimeSpan.FromSeconds(2.5)));
                engine.Stop();

                Assert.Contains("W32Time\tWindows Time\tStopped", env.ReadServiceFile());
                // LastCheckTime stays empty, so a pass skipped by the schedule does not count as a
                // check.
                Assert.False(engine.LastCheckTime.HasValue);
            }
        }

        [Fact]
        public void PassesRunWithNoServicesAndStopIsHarmlessTwice()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // No service names are given, yet a pass still runs and raises ServicesUpdated.
                MonitorEngine engine = NewEngine(new MonitorSchedule());
                int stateChanges = 0;
                ManualResetEvent updated = new ManualResetEvent(false);
                engine.StateChanged += delegate(object s, EventArgs e) { Interlocked.Increment(ref stateChanges); };
                engine.ServicesUpdated += delegate(object s, EventArgs e) { updated.Set(); };

                engine.Start();
                Assert.True(engine.IsRunning);
                Assert.True(updated.WaitOne(TimeSpan.FromSeconds(10)));
                engine.Stop();
                engine.Stop();

                Assert.False(engine.IsRunning);
                // One change comes from Start and one from the first Stop; the second Stop adds
                // none.
                Assert.Equal(2, stateChanges);
            }
        }

        [Fact]
        public void EventsArePostedToTheContextTheEngineWasMadeIn()
        {
            QueueContext context = new QueueContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            // Made while QueueContext is current, so the engine raises its events through that
            // context's Post.
            MonitorEngine engine = new MonitorEngine(new WindowsServiceManager());
            SynchronizationContext.SetSynchronizationContext(previous);
            int stateChanges = 0;
            engine.StateChanged += delegate(object s, EventArgs e) { stateChanges++; };

            engine.SetIntervalSeconds(3600);
            engine.Start();
            engine.Stop();
            // Post only queued the callbacks, so no handler has run yet and the count is still
            // zero.
            Assert.Equal(0, stateChanges);

            // Draining the queue runs the callbacks on this thread in posting order, delivering
            // the StateChanged events from Start and Stop.
            foreach (SendOrPostCallback callback in context.Posted)
                callback(null);
            Assert.Equal(2, stateChanges);
        }

        /// <summary>
        /// Records posted callbacks instead of running them, so the test decides when handlers
        /// execute.
        /// </summary>
        private sealed class QueueContext : SynchronizationContext
        {
            public readonly List<SendOrPostCallback> Posted = new List<SendOrPostCallback>();

            public override void Post(SendOrPostCallback d, object state)
            {
                Posted.Add(d);
            }
        }
    }
}
