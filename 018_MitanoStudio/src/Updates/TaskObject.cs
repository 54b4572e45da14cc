/*
 * Tracks an ordered list of named steps and raises change notifications for each change.
 * TaskObject holds a step's name, a tri-state Status that is null until marked and then true or
 * false, and a Runned flag. TasksViewModel keeps the steps plus a cursor made of CurrentTaskNum
 * and CurrentTaskItem. Start, NextTask and RestartTasks move the cursor, while TaskSuccess,
 * TaskError and Finish mark the step under it. Count changes are announced by hand after each add,
 * remove or clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Telmevio.Mitano.Configuration;

namespace Telmevio.SKZV110.Configuration.Updates
{
    public class TaskObject : INotifyPropertyChanged
    {
        #region PropertyChanged event
        /// <summary>
        /// Initialized with an empty delegate, so OnPropertyChanged can invoke it without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        #endregion
        private bool? _status = null;
        public string Name { get; private set; } = null;
        public bool? Status { get => _status; set { _status = value; OnPropertyChanged("Status"); } }
        private bool _runned = false;
        public bool Runned { get => _runned; set { _runned = value; OnPropertyChanged("Runned"); } }
        public TaskObject(string name, bool? status = null)
        {
            Name = name;
            Status = status;
            Runned = false;

        }

        public void Run()
        {
            Runned = true;
        }

        private void OnPropertyChanged(string prop)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }

    public class TasksViewModel : INotifyPropertyChanged
    {
        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        #endregion

        private System.Collections.ObjectModel.ObservableCollection<TaskObject> _tasks = null;
        public System.Collections.ObjectModel.ObservableCollection<TaskObject> Tasks { get => _tasks; set { _tasks = value; OnPropertyChanged("Tasks"); } }
        private TaskObject _currentTaskItem;
        public TaskObject CurrentTaskItem { get => _currentTaskItem; private set { _currentTaskItem = value; OnPropertyChanged("CurrentTaskItem"); } }

        /// <summary>
        /// Reads straight through to Tasks. The Tasks setter announces only Tasks, so each method
        /// that changes the list raises Count itself.
        /// </summary>
        public int Count { get => Tasks.Count; }

        public TasksViewModel()
        {

            Tasks = new System.Collections.ObjectModel.ObservableCollection<TaskObject>();
        }

        public TasksViewModel(IEnumerable<TaskObject> tasks)
        {
            Tasks = new System.Collections.ObjectModel.ObservableCollection<TaskObject>(tasks);
            OnPropertyChanged("Count");
        }

        public void AddTask(string name, bool? status = null)
        {
            Tasks.Add(new TaskObject(name, status));
            OnPropertyChanged("Count");
        }

        public void AddTask(TaskObject task)
        {
            Tasks.Add(task);
            OnPropertyChanged("Count");
        }

        /// <summary>
        /// Adds all given tasks and raises Count once at the end rather than once per item.
        /// </summary>
        public void AddTask(params TaskObject[] tasks)
        {
            for (int i = 0; i < tasks.Length; i++)
            {
                Tasks.Add(tasks[i]);
            }
            OnPropertyChanged("Count");
        }

        /// <summary>
        /// Position of CurrentTaskItem in Tasks; every method that moves the cursor sets both
        /// together.
        /// </summary>
        private int CurrentTaskNum = 0;

        /// <summary>
        /// Needs at least one task, because Tasks[0] throws on an empty list.
        /// </summary>
        public void StartTaskList()
        {
            CurrentTaskItem = Tasks[0];
            CurrentTaskNum = 0;
        }

        /// <summary>
        /// Moves forward one step and stays on the last task at the end. With three tasks,
        /// successive calls from a null cursor return tasks 0, 1, 2 and 2.
        /// </summary>
        public TaskObject NextTask()
        {
            if (CurrentTaskItem == null)
            {
                CurrentTaskItem = Tasks[0];
                CurrentTaskNum = 0;
            }
            else if (CurrentTaskNum + 1 < Tasks.Count)
            {
                CurrentTaskNum++;
                CurrentTaskItem = Tasks[CurrentTaskNum];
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
            CurrentTaskNum = 0;
            // A null cursor makes the next NextTask or Start begin again at the first task.
            CurrentTaskItem = null;
        }

        public void Start()
        {
            // With no task selected this behaves like StartTaskList, then it marks the current
            // task as running.
            if (CurrentTaskItem == null)
            {
                CurrentTaskItem = Tasks[0];
                CurrentTaskNum = 0;
            }
            CurrentTaskItem.Run();
        }

        public void Finish()
        {
            // Clears only the running flag, leaving Status for TaskSuccess or TaskError to set.
            if (CurrentTaskItem != null)
                CurrentTaskItem.Runned = false;
        }

        public void TaskError()
        {
            if (CurrentTaskItem != null)
                CurrentTaskItem.Status = false;
        }

        public void TaskSuccess()
        {
            if (CurrentTaskItem != null)
                CurrentTaskItem.Status = true;
        }

        public void Clear()
        {
            // Empties the list and resets the cursor together, then announces the new Count.
            Tasks.Clear();
            CurrentTaskNum = 0;
            CurrentTaskItem = null;
            OnPropertyChanged("Count");
        }

        public TaskObject this[int index] { get => Tasks[index]; }

        public void Remove(int index)
        {
            // Removal leaves CurrentTaskNum and CurrentTaskItem untouched.
            Tasks.RemoveAt(index);
            OnPropertyChanged("Count");
        }

        public void Remove(TaskObject task)
        {
            Tasks.Remove(task);
            OnPropertyChanged("Count");
        }

        private void OnPropertyChanged(string prop)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
}
