/*
 * Abstract base for asynchronous route workers: it keeps the router it was given, a name fixed at
 * construction and a RouteProgress created under that same name. ResetWorker clears that progress,
 * and only code in this assembly can set InputFormat.
 */
namespace TorleTo.DataProcessing
{
    public abstract class DataWorkerAsync
    {
        protected DataRouter dataRouter_;
        protected RouteProgress routeProgress_;

        public RouteProgress RouteProgress { get { return routeProgress_; } }

        protected DataWorkerAsync(DataRouter router, string name) 
        { 
            dataRouter_ = router;
            Name = name;
            routeProgress_ =  new RouteProgress(name);
        }

        internal void ResetWorker()
        {
            routeProgress_.ResetProgress();
        }

        public string Name
        {
            get;
            private set;
        }

        public RouteDataFormat InputFormat { get; internal set; }

    }
}
