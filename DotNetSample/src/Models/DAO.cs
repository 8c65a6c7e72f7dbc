using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DotNetSample.Models
{
    /**
     * Denominated observer
     */
    public delegate void Observer<T>(Task task, T datum);

    /**
     * Task enum for event sourcing mechanism
     */
    public enum Task
    {
        /// <summary>
        /// Inside this namespace, Task names this enum, not System.Threading.Tasks.Task. ProfileDAO
        /// raises only Insert and DeleteAll.
        /// </summary>
        Insert, Update, DeleteOne, DeleteAll
    };

    /*
     * Describes a Data Access Object (DAO), implementing CRUD operations for 
     * a specific data type.
     */
    interface DAO<K, T>
    {
        /**
         * Loads data from backing storage into memory.
         * @param key The identifier
         * @return The corresponding data item.
         */
        T Load(K key);

        /**
         * Loads the set of all identifiers.
         * @return The set of all identifiers.
         */
        IEnumerable<K> LoadAllIds();

        /**
         * Puts data into backing storage from memory.
         * @param datum The data item.
         * @return true if the operation was successful.
         */
        bool Store(T datum);

        /**
         * Deletes all data from the backing storage.
         */
        void DeleteAll();
    }

}
