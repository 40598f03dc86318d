/*
 * Tests the process-wide SmartCardManager, which watches card readers on a background worker and
 * reports them through events, ActiveReaderName and MonitorLock. Readers are simulated as
 * subdirectories of the folder named by SCARD_READERS. The reader mode comes from the Akzeptanz
 * and Kartenlesertyp values under the current user's Setup key. Each case first calls Manager,
 * which writes both values, recreates the four readers, empties XX7X and restarts the watch by
 * cycling Interrupt. Dispose removes the values again after every case, and private fields are
 * read by reflection where only they show the worker or the native context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SmartTerminal.Tests
{
    /// <summary>
    /// The manager is one per process: each case sets the mode and restarts its watch first.
    /// </summary>
    public class SmartCardManagerTests : IDisposable
    {
        /// <summary>
        /// Full path for Registry.SetValue, which creates the key when absent; Dispose opens the
        /// same key relative to CurrentUser.
        /// </summary>
        const string Setup = "HKEY_CURRENT_USER\\Software\\SC-Cash\\Setup";

        /// <summary>Leaves the mode unset, which the code reads as contact cards.</summary>
        public void Dispose()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\SC-Cash\\Setup", true))
            {
                // With false, deleting a value that is not there does not throw.
                key.DeleteValue("Akzeptanz", false);
                key.DeleteValue("Kartenlesertyp", false);
            }
        }

        static SmartCardManager Manager(string akzeptanz, string kartenlesertyp)
        {
            Registry.SetValue(Setup, "Akzeptanz", akzeptanz);
            Registry.SetValue(Setup, "Kartenlesertyp", kartenlesertyp);
            // Recreates the four readers, so each case starts with all of them even after an
            // earlier case deleted some. XX7X is emptied so that a later Cards.Insert there is a
            // change the watch reports.
            foreach (string reader in new[] { Cards.XX44, Cards.XX7X, Cards.XX7XRF, Cards.NeptunCL })
                Cards.Reader(reader);
            Cards.Eject(Cards.XX7X);
            // GetManager hands back the one manager of the process, so every case and every
            // reference share a single watch.
            return Restart(SmartCardManager.GetManager());
        }

        static SmartCardManager Restart(SmartCardManager manager)
        {
            OutsideTestContext(() =>
            {
                manager.Interrupt = true;
                // The stopped watch ends once its pending status call returns.
                Thread.Sleep(1100);
                manager.Interrupt = false;
            });
            // The first status round only records each reader's state.
            Thread.Sleep(500);
            return manager;
        }

        /// <summary>
        /// Starts the watch afresh outside the test's synchronization context, which would wait
        /// for the watch, a worker that runs for the whole process, to end.
        /// </summary>
        static void OutsideTestContext(Action start)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            // BackgroundWorker captures the current context when started; with none set, its
            // completion does not post back to the test's context, which is restored after start
            // returns.
            SynchronizationContext.SetSynchronizationContext(null);
            start();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        static SmartCardManager Contact()
        {
            return Manager("", "kontaktierte Karten");
        }

        static T Field<T>(SmartCardManager manager, string name)
        {
            // Reads a private instance field by name; for a name that does not exist, GetField
            // returns null and this line throws.
            return (T)typeof(SmartCardManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
        }

        [Theory]
        [InlineData("", "kontaktierte Karten", false)]
        [InlineData("", "kontaktlose Karten", true)]
        [InlineData("80470010", "kontaktierte Karten", true)]
        public void ListReaders_KeepsTheReadersOfTheMode(string akzeptanz, string kartenlesertyp, bool kontaktlos)
        {
            // An empty Akzeptanz with contact cards keeps XX44 and XX7X, while contactless cards
            // keep XX7XRF and NeptunCL. A non-empty Akzeptanz picks the contactless pair even with
            // the contact setting.
            List<string> readers = Manager(akzeptanz, kartenlesertyp).ListReaders();

            Assert.Equal(kontaktlos, readers.Contains(Cards.XX7XRF));
            Assert.Equal(kontaktlos, readers.Contains(Cards.NeptunCL));
            Assert.Equal(!kontaktlos, readers.Contains(Cards.XX44));
            Assert.Equal(!kontaktlos, readers.Contains(Cards.XX7X));
        }

        [Fact]
        public void ListReaders_PicksTheActiveReaderByPriorityAndRaisesTerminalReady()
        {
            SmartCardManager manager = Contact();
            int ready = 0;
            // The handler is removed in finally because the manager outlives the case.
            EventHandler count = (sender, e) => ready++;
            manager.TerminalReady += count;
            try
            {
                manager.ListReaders();
                Assert.Equal(Cards.XX44, manager.ActiveReaderName);

                // A keyboard reader outranks XX44 on the next list; its directory is deleted at
                // once so later cases do not see it.
                string keyboard = Cards.Reader("Cherry Smart Card Keyboard 0");
                manager.ListReaders();
                Directory.Delete(keyboard);
                Assert.Equal("Cherry Smart Card Keyboard 0", manager.ActiveReaderName);
                // One TerminalReady for each of the two ListReaders calls.
                Assert.Equal(2, ready);

                // Manager switches the same instance to contactless mode, so the first reference
                // now names NeptunCL as active.
                Manager("", "kontaktlose Karten").ListReaders();
                Assert.Equal(Cards.NeptunCL, manager.ActiveReaderName);
            }
            finally
            {
                manager.TerminalReady -= count;
            }
        }

        [Fact]
        public void Watch_RaisesCardInsertedThenCardEjected()
        {
            SmartCardManager manager = Contact();
            ManualResetEventSlim inserted = new ManualResetEventSlim(), ejected = new ManualResetEventSlim();
            EventHandler onInserted = (sender, e) => inserted.Set(), onEjected = (sender, e) => ejected.Set();
            manager.CardInserted += onInserted;
            manager.CardEjected += onEjected;
            try
            {
                // An empty card image is enough for the watch to see a card arrive; each event
                // gets up to five seconds.
                Cards.Insert(Cards.XX7X, new byte[0]);
                Assert.True(inserted.Wait(5000));
                Assert.Equal(Cards.XX7X, manager.ActiveReaderName);
                Assert.False(ejected.IsSet);

                Cards.Eject(Cards.XX7X);
                Assert.True(ejected.Wait(5000));
            }
            finally
            {
                manager.CardInserted -= onInserted;
                manager.CardEjected -= onEjected;
            }
        }

        [Fact]
        public void Interrupt_StopsTheWatchAndRestartsItWithAFreshReaderList()
        {
            SmartCardManager manager = Contact();
            ManualResetEventSlim inserted = new ManualResetEventSlim();
            EventHandler onInserted = (sender, e) => inserted.Set();
            manager.CardInserted += onInserted;
            string added = Cards.Reader("Cherry SmartTerminal XX44 1");
            try
            {
                // While Interrupt is true the watch is stopped, so a card inserted now raises
                // nothing within 1.5 seconds.
                manager.Interrupt = true;
                Cards.Insert(Cards.XX7X, new byte[0]);
                Assert.False(inserted.Wait(1500));

                // Clearing Interrupt starts a new watch whose reader list is built afresh and so
                // includes the reader added at the start.
                OutsideTestContext(() => manager.Interrupt = false);
                Assert.Contains("Cherry SmartTerminal XX44 1", (List<string>)manager.MonitorLock);
                // One status round only records states, as in Restart, before the insert counts as
                // a change.
                Thread.Sleep(500);
                Cards.Insert("Cherry SmartTerminal XX44 1", new byte[0]);
                Assert.True(inserted.Wait(5000));
                Assert.Equal("Cherry SmartTerminal XX44 1", manager.ActiveReaderName);
            }
            finally
            {
                manager.CardInserted -= onInserted;
                Directory.Delete(added, true);
            }
        }

        [Fact]
        public void Interrupt_SetTrueThenAtOnceFalse_EndsTheFormerWatch()
        {
            SmartCardManager manager = Contact();
            // Kept to show that clearing Interrupt at once puts a new worker in the field, while
            // this one still ends within 2.5 seconds.
            BackgroundWorker former = Field<BackgroundWorker>(manager, "backgroundWorker");

            OutsideTestContext(() =>
            {
                manager.Interrupt = true;
                manager.Interrupt = false;
            });
            Thread.Sleep(2500);

            Assert.False(former.IsBusy);
            Assert.True(Field<BackgroundWorker>(manager, "backgroundWorker").IsBusy);
        }

        [Fact]
        public void Watch_WhenTheStatusCallFails_WaitsInsteadOfSpinning()
        {
            SmartCardManager manager = Contact();
            // The context turns invalid, as when the card service stops: every status call fails at once.
            UnsafeNativeMethods.ReleaseContext(Field<SmartcardContextSafeHandle>(manager, "context").DangerousGetHandle());

            // CPU time of the whole process over one second must stay under 300 ms while every
            // status call fails.
            TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
            Thread.Sleep(1000);
            TimeSpan used = Process.GetCurrentProcess().TotalProcessorTime - before;
            // Restarted before the assert, so later cases get a running watch even if the check
            // fails.
            Restart(manager);

            Assert.True(used < TimeSpan.FromMilliseconds(300), "CPU time while waiting: " + used);
        }

        /// <summary>Dispose works once per process, so the one case that calls it also takes the start with no reader.</summary>
        [Fact]
        public void InterruptCycledAfterAStartWithNoReader_ListsTheReaderAdded_ThenReleaseAndDisposeStopTheWatch()
        {
            SmartCardManager manager = Contact();
            // Removes every simulated reader, so the restart finds none and MonitorLock is empty.
            foreach (string reader in Directory.GetDirectories(Environment.GetEnvironmentVariable("SCARD_READERS")))
                Directory.Delete(reader, true);
            Restart(manager);
            Assert.Empty((List<string>)manager.MonitorLock);

            Cards.Reader(Cards.XX7X);
            Restart(manager);
            Assert.Equal(new[] { Cards.XX7X }, (List<string>)manager.MonitorLock);

            ManualResetEventSlim inserted = new ManualResetEventSlim();
            EventHandler onInserted = (sender, e) => inserted.Set();
            // ReleaseReadersList empties the list the watch works from.
            manager.ReleaseReadersList();
            Assert.Empty((List<string>)manager.MonitorLock);

            manager.Dispose();
            // The handler is attached only after Dispose; no event within 1.5 seconds shows the
            // watch has stopped.
            manager.CardInserted += onInserted;
            Cards.Insert(Cards.XX7X, new byte[0]);
            Assert.False(inserted.Wait(1500));
            manager.CardInserted -= onInserted;
        }
    }
}
