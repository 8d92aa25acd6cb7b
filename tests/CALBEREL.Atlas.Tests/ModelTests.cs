/*
 * Exercises three model helpers. The first is a collection that refills itself from a delegate
 * when an observed property changes. The second is the XML round trip of a license product list,
 * and the third is a task queue that keeps its order even when one action throws.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Model;
using CALBEREL.Atlas.TPL;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    public class ModelTests
    {
        private class Source : INotifyPropertyChanged
        {
            private int m_count;
            public event PropertyChangedEventHandler PropertyChanged;

            public int Count
            {
                get => m_count;
                set { m_count = value; Raise(); }
            }

            public string Other { set => Raise(); }

            /// <summary>
            /// Raises PropertyChanged with the calling property's name, so the test can change both
            /// a property the trigger watches (Count) and one it does not (Other).
            /// </summary>
            private void Raise([CallerMemberName] string a_name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(a_name));
        }

        [Fact]
        public void DataTriggerCollection_FilledAtConstruction_RefreshedByTrigger()
        {
            var source = new Source { Count = 2 };
            var resets = 0;
            var collection = new ATDataTriggerCollection<int>(() => Enumerable(source.Count), false);
            // The handler is attached after construction, so the initial fill to 0, 1 is not
            // counted in resets.
            collection.CollectionChanged += (s, e) => resets++;
            Assert.Equal(new[] { 0, 1 }, collection);

            // Only Count is watched; setting it to 3 re-runs the delegate, giving 0, 1, 2 with
            // exactly one reset.
            collection.AddDataTrigger(o => o.AddObservedObject(source, nameof(Source.Count)));
            source.Count = 3;
            Assert.Equal(new[] { 0, 1, 2 }, collection);
            Assert.Equal(1, resets);

            // A change to a property the trigger does not name causes no refresh.
            source.Other = "ignored";
            Assert.Equal(1, resets);

            source.Count = 1;
            // RefreshData reads the delegate again and yields the current result, 0 alone.
            collection.RefreshData();
            Assert.Equal(new[] { 0 }, collection);
        }

        private static IEnumerable<int> Enumerable(int a_count)
        {
            for (int i = 0; i < a_count; i++)
            {
                yield return i;
            }
        }

        [Fact]
        public void LicenseProductList_XmlRoundTrip()
        {
            var list = new ATLicenseProductList { new ATLicenseProduct { Name = "Server", Count = 5 }, new ATLicenseProduct { Name = "Client", Count = 20 } };

            // ToString produces the XML that FromXml reads back, so the entries' order and values
            // survive.
            var copy = ATLicenseProductList.FromXml(list.ToString());

            Assert.Equal(2, copy.Count);
            Assert.Equal("Client", copy[1].Name);
            Assert.Equal(20, copy[1].Count);
        }

        [Fact]
        public async System.Threading.Tasks.Task TaskQueue_RunsInOrder_AfterAThrowingAction()
        {
            var queue = new ATTaskQueue();
            var order = new List<int>();
            queue.EnqueueAction(() => order.Add(1));
            // The first two actions are not awaited; awaiting the third is enough because the
            // queue runs them in order and the exception does not stop it.
            queue.EnqueueAction(() => throw new System.InvalidOperationException());
            await queue.EnqueueAction(() => order.Add(2));
            Assert.Equal(new[] { 1, 2 }, order);
        }
    }
}
