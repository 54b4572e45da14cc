/*
 * Drives a list of TaskObject steps for a bound view, keeping a current task and its index and
 * moving through the list in order. NextTask and StartTaskList select the current task, Start
 * marks it running, TaskSuccess and TaskError set its Status, and Finish clears its Runned flag.
 * RestartTasks and Clear reset the position. Count is read from Tasks, and its change is announced
 * by the add, remove and clear methods here, not by the collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Telmevio.Mitano.Configuration.Updates
{
    public class TasksViewModel : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion

        private ObservableCollection<TaskObject> _tasks;

        private TaskObject _currentTaskItem;

        /// <summary>
        /// This is the index of CurrentTaskItem in Tasks; every assignment of CurrentTaskItem in
        /// this class also sets it.
        /// </summary>
        private int _currentTaskNum;

        public ObservableCollection<TaskObject> Tasks
        {
            get { return _tasks; }
            set
            {
                _tasks = value;
                OnPropertyChanged("Tasks");
            }
        }

        public TaskObject CurrentTaskItem
        {
            get { return _currentTaskItem; }
            private set
            {
                _currentTaskItem = value;
                OnPropertyChanged("CurrentTaskItem");
            }
        }

        public int Count
        {
            // Adding to Tasks directly changes Count without raising a Count notification; only
            // AddTask, Remove and Clear raise it.
            get { return Tasks.Count; }
        }

        public TasksViewModel()
        {
            Tasks = new ObservableCollection<TaskObject>();
        }

        public TasksViewModel(IEnumerable<TaskObject> tasks)
        {
            Tasks = new ObservableCollection<TaskObject>(tasks);
            OnPropertyChanged("Count");
        }

        public void AddTask(String name, Boolean? status = null)
        {
            Tasks.Add(new TaskObject(name, status));
            OnPropertyChanged("Count");
        }

        public void AddTask(TaskObject task)
        {
            Tasks.Add(task);
            OnPropertyChanged("Count");
        }

        public void AddTask(params TaskObject[] tasks)
        {
            for (int i = 0; i < tasks.Length; i++)
            {
                Tasks.Add(tasks[i]);
            }

            OnPropertyChanged("Count");
        }

        public void StartTaskList()
        {
            // An empty list makes Tasks[0] throw ArgumentOutOfRangeException here, as it does in
            // NextTask and Start.
            CurrentTaskItem = Tasks[0];
            _currentTaskNum = 0;
        }

        public TaskObject NextTask()
        {
            // The first call selects task 0. Later calls advance one step and stay on the last
            // task once reached, so with three tasks successive calls return tasks 0, 1, 2, 2.
            if (CurrentTaskItem == null)
            {
                CurrentTaskItem = Tasks[0];
                _currentTaskNum = 0;
            }
            else if (_currentTaskNum + 1 < Tasks.Count)
            {
                _currentTaskNum++;
                CurrentTaskItem = Tasks[_currentTaskNum];
            }

            return CurrentTaskItem;
        }

        public void RestartTasks()
        {
            foreach (var task in Tasks)
            {
                task.Runned = false;
                task.Status = null;
            }

            _currentTaskNum = 0;
            // Clearing CurrentTaskItem makes the next NextTask or Start begin again at task 0.
            CurrentTaskItem = null;
        }

        public void Start()
        {
            if (CurrentTaskItem == null)
            {
                CurrentTaskItem = Tasks[0];
                _currentTaskNum = 0;
            }

            CurrentTaskItem.Run();
        }

        public void Finish()
        {
            if (CurrentTaskItem != null)
            {
                // Only Runned is cleared; the Status set by TaskSuccess or TaskError stays.
                CurrentTaskItem.Runned = false;
            }
        }

        public void TaskError()
        {
            if (CurrentTaskItem != null)
            {
                CurrentTaskItem.Status = false;
            }
        }

        public void TaskSuccess()
        {
            if (CurrentTaskItem != null)
            {
                CurrentTaskItem.Status = true;
            }
        }

        public void Clear()
        {
            Tasks.Clear();
            _currentTaskNum = 0;
            CurrentTaskItem = null;
            OnPropertyChanged("Count");
        }

        public void Remove(int index)
        {
            Tasks.RemoveAt(index);
            OnPropertyChanged("Count");
        }

        public void Remove(TaskObject task)
        {
            Tasks.Remove(task);
            OnPropertyChanged("Count");
        }

        public TaskObject this[int index]
        {
            get { return Tasks[index]; }
        }

        private void OnPropertyChanged(String prop)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
}
