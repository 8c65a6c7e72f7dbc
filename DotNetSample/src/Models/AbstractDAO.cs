/*
 * Base for DAOs that share one database connection and an observer list. Subclasses implement the
 * CRUD members and create their commands through GetConnection. After a change they call
 * NotifyObservers, so OnDataChanged subscribers learn the kind of change and the item involved.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.Common;

namespace DotNetSample.Models
{
    public abstract class AbstractDAO<K, T> : DAO<K, T>
    {
        private Observer<T> observers;
        private DbConnection Connection;

        public abstract T Load(K key);

        public abstract IEnumerable<K> LoadAllIds();

        public abstract bool Store(T datum);

        public abstract void DeleteAll();

        public event Observer<T> OnDataChanged
        {
            // Compare-and-swap subscribe: the combined delegate is stored only if the field still
            // equals the snapshot, else the loop retries with a fresh read.
            add
            {
                Observer<T> snapshot;
                do
                {
                    snapshot = observers;
                } while (
                    System.Threading.Interlocked.CompareExchange<Observer<T>>(
                        ref observers,
                        (Observer<T>)Delegate.Combine(snapshot, value),
                        snapshot) != snapshot);
            }
            remove
            {
                Observer<T> snapshot;
                do
                {
                    snapshot = observers;
                } while (
                    System.Threading.Interlocked.CompareExchange<Observer<T>>(
                        ref observers,
                        (Observer<T>)Delegate.Remove(snapshot, value),
                        snapshot) != snapshot);
            }
        }

        public AbstractDAO(DbConnection connection)
        {
            Connection = connection;
        }

        protected DbConnection GetConnection()
        {
            return Connection;
        }

        /// <summary>
        /// Task here is the Models enum, not System.Threading.Tasks.Task, because types in the
        /// enclosing namespace take precedence over using imports; with no subscribers nothing
        /// happens.
        /// </summary>
        protected void NotifyObservers(Task task, T datum)
        {
            if (observers != null)
                observers(task, datum);
        }

    }
}
