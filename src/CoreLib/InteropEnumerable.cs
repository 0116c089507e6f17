using System.Collections;
using Utility;

namespace SSA.CoreLib
{
    /// <summary>
    /// The arguments an event is raised with
    /// </summary>
    public class InteropEnumerable : IInteropEnumerable, IEnumerable
    {
        private object[] _items;

        public InteropEnumerable(object[] items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
