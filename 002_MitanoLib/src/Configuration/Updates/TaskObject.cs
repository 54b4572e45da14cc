/*
 * A bindable step in a task list. It has a name, a tri-state Status (null until set, then true or
 * false as TasksViewModel marks success or error) and a Runned flag, and it reports changes
 * through PropertyChanged.
 */
using System;
using System.ComponentModel;

namespace Telmevio.Mitano.Configuration.Updates
{
    public class TaskObject : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        /// <summary>
        /// Starting with an empty delegate keeps the event non-null, so OnPropertyChanged can
        /// invoke it without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion

        private Boolean? _status;

        private Boolean _runned;


        public String Name { get; private set; }

        public Boolean? Status
        {
            get { return _status; }
            set
            {
                // The event is raised on every assignment, even when the value does not change.
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        public Boolean Runned
        {
            get { return _runned; }
            set
            {
                _runned = value;
                OnPropertyChanged("Runned");
            }
        }

        public TaskObject(String name, Boolean? status = null)
        {
            Name = name;
            Status = status;
            Runned = false;
        }

        public void Run()
        {
            Runned = true;
        }

        private void OnPropertyChanged(String prop)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
}
