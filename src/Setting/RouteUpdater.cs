/*
 * Keeps a priority-sorted registry of workers and uses it to insert workers into, or remove them
 * from, a DataRoute while keeping priority order. Workers are registered with AddWorker, and a
 * worker's position in the sorted list is its rank. An unregistered worker has rank -1 and is
 * always appended at the end. TryUpdateRoute returns false when the route already matches the
 * request, while UpdateRoute throws when asked to remove an absent worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTo.DataProcessing.Setting
{
    internal class RouteUpdater
    {
        private readonly DataRoute dataRoute_;

        private SortedList<WorkerPriority, DataWorker> workers_; // lower value gets higher priority.

        internal RouteUpdater(DataRoute dataRoute) 
        {
            dataRoute_ = dataRoute;
            workers_ = new SortedList<WorkerPriority, DataWorker>();
        }

        internal DataRoute DataRoute
        {
            get { return dataRoute_; }
        }

        /// <summary>
        /// A worker may be registered only once. A second worker under an existing priority key
        /// makes SortedList.Add throw ArgumentException.
        /// </summary>
        internal void AddWorker(WorkerPriority priority, DataWorker worker)
        {
            if (workers_.ContainsValue(worker))
            {
                throw new InvalidOperationException("RouteUpdater::AddWorker -Worker already exist");
            }
            else
            {
                workers_.Add(priority, worker);
            }
        }

        public bool TryUpdateRoute(DataWorker worker, bool isAdding)
        {
            bool isExist = dataRoute_.Contains(worker);
            // IndexOfValue gives the worker's rank in ascending priority order, or -1 if it was
            // never registered.
            int indexOfWorker = workers_.IndexOfValue(worker);

            if (isAdding == false)
            {
                if (isExist == false)
                {
                    return false;
                }

                dataRoute_.Remove(worker);
            }
            else
            {
                int insertIndex = 0;
                if (isExist == true)
                {
                    return false;
                }

                // A registered new worker goes before the first route entry that is unregistered or has a
                // larger priority index, so registered workers stay in priority order. Example:
                // registered indices 0,1,2, route holds 0 and 2, adding 1 inserts at position 1.
                foreach (DataWorker w in dataRoute_)
                {
                    int indexOfRight = workers_.IndexOfValue(w);
                    if (indexOfWorker != -1 && (indexOfRight == -1 || indexOfRight > indexOfWorker))
                    {
                        // Returns right after the insert, so the enumeration over the route does
                        // not continue once the route has changed.
                        dataRoute_.Insert(insertIndex, worker);
                        return true;
                    }

                    insertIndex++;
                }

                dataRoute_.Add(worker);
                return true;
            }

            return true;
        }

        public void UpdateRoute(DataWorker worker, bool isAdding)
        {
            int indexOfWorker = workers_.IndexOfValue(worker);

            if (isAdding == false)
            {
                if (dataRoute_.Contains(worker) == false)
                {
                  
                    throw new InvalidOperationException("Trying to remove a worker from the route that does not exist "+worker.Name);
                }

                dataRoute_.Remove(worker);
            }
            else
            {
                // Unlike TryUpdateRoute, adding does not first check whether the worker is already
                // in the route.
                int insertIndex = 0;
                foreach (DataWorker w in dataRoute_)
                {
                    int indexOfRight = workers_.IndexOfValue(w);
                    if (indexOfWorker != -1 && (indexOfRight == -1 || indexOfRight > indexOfWorker))
                    {
                        dataRoute_.Insert(insertIndex, worker);
                        return;
                    }

                    insertIndex++;
                }

                dataRoute_.Add(worker);
            }
        }
    }               
}
