/*
 * Keeps TimeItem nodes in a doubly linked list ordered by Time, newest at the head, plus a
 * Hashtable mapping each node's Item to its node, so each Item appears once. Adding a node whose
 * Item is already present removes the old node first. Limits on node count and node age are
 * enforced by trimming from the tail on Add, Remove, each read of Head and GetEnumerator; passing
 * Max turns either limit off. Count reads the index directly and does not trim.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace EPiTrace.Analyzer
{
    /// <summary>
    /// A simple imitation of LinkedList{T}
    /// </summary>
    public class MaxList
    {
        #region Max Enumerator



        private class MaxListEnumerator : IEnumerator
        {
            private MaxList _list;
            private TimeItem _curr;

            public MaxListEnumerator(MaxList list)
            {
                // MemberwiseClone makes a shallow copy: the clone shares the nodes and the index
                // table but keeps its own head and tail fields.
                _list = (MaxList)list.MemberwiseClone();
            }

            #region IEnumerator Members

            public object Current
            {
                get { return _curr; }
            }

            public void Reset()
            {
                _curr = null;
            }

            public bool MoveNext()
            {
                if (_curr == null)
                {
                    _curr = _list.Head;
                    return _curr != null;
                }
                _curr = _curr.Next;
                return _curr != null;
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Passing -1 as either limit disables that limit.
        /// </summary>
        public const int Max = -1;
        private TimeItem _head;
        private TimeItem _tail;
        private int _maxCount;
        private int _maxAgeInHours;

        public int Count
        {
            get { return _indexer.Count; }
        }

        Hashtable _indexer = new Hashtable();
        public MaxList(int maxCount, int maxAgeInHours)
        {
            _maxCount = maxCount;
            _maxAgeInHours = maxAgeInHours;
        }

        public TimeItem Head
        {
            get
            {
                RemoveTailByCount();
                RemoveTailByTime();
                return _head;
            }
        }

        public void Remove(TimeItem item)
        {
            // Looks up by Item, so any node carrying the same Item finds the stored one; an Item
            // not in the index is ignored.
            TimeItem realItem = (TimeItem)_indexer[item.Item];
            if (realItem == null)
                return;
            RemoveTailByCount();
            RemoveTailByTime();
            // Both links are null only for a lone node, which empties the list. The branches below
            // handle the head and tail in the other cases.
            if (realItem.Prev == realItem.Next)
                _head = _tail = null;

            if (realItem.Prev != null)
                realItem.Prev.Next = realItem.Next;
            else
                _head = realItem.Next;

            if (realItem.Next != null)
                realItem.Next.Prev = realItem.Prev;
            else
                _tail = realItem.Prev;
            _indexer.Remove(realItem.Item);
        }

        protected void RemoveTailByCount()
        {
            if(_maxCount == Max)
                return;
            TimeItem item = _tail;
            // Removes one tail node for each item over the limit. With maxCount 3 and 5 items, two
            // nodes are removed.
            for (int i = _indexer.Count; i > _maxCount; i--)
            {
                _indexer.Remove(item.Item);
                item = item.Prev;
                if(item == null)
                {
                    _head = _tail = null;
                    return;
                }
                item.Next = null;
                _tail = item;
            }
        }


        protected void RemoveTailByTime()
        {
            if (_maxAgeInHours == Max)
                return;
            // Nodes at or older than now minus maxAgeInHours are dropped, working back from the
            // tail.
            DateTime timeCheck = DateTime.Now.AddHours(-_maxAgeInHours);
            TimeItem item = _tail;
            while (item != null && item.Time <= timeCheck)
            {
                _indexer.Remove(item.Item);
                item = item.Prev;
                if (item == null)
                {
                    _head = _tail = null;
                    return;
                }
                item.Next = null;
                _tail = item;
            }
        }

        public MaxList Add(TimeItem node)
        {
            if (_indexer.Contains(node.Item))
                Remove((TimeItem)_indexer[node.Item]);
            _indexer.Add(node.Item, node);
            // The first node added returns before any trimming.
            if (_head == null)
            {
                _head = _tail = node;
                return this;
            }

            // Walks past all newer nodes and inserts before the first node that is not newer, so a
            // node goes ahead of existing nodes with equal times. Adding 10:02 to 10:05, 10:03,
            // 10:01 places it between 10:03 and 10:01.
            TimeItem item = _head;
            while (item != null && item.Time > node.Time)
                item = item.Next;
            if (item == _head)
            {
                node.Prev = null;
                node.Next = _head;
                _head.Prev = node;
                _head = node;
            }
            else if (item == null)
            {
                _tail.Next = node;
                node.Prev = _tail;
                _tail = node;
                node.Next = null;
            }
            else
            {
                node.Prev = item.Prev;
                node.Next = item;
                node.Prev.Next = node;
                item.Prev = node;

            }
            RemoveTailByCount();
            RemoveTailByTime();
            return this;
        }

        public virtual IEnumerator GetEnumerator()
        {
            RemoveTailByCount();
            RemoveTailByTime();
            return new MaxListEnumerator(this); 
        }

    }
}
