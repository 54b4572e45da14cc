using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace  Telmevio.Mitano.Configuration.ViewModel
{
	/// <summary>
	/// Validation errors are keyed by property name. IDataErrorInfo reads from the same dictionary,
	/// and one message is kept per property.
	/// </summary>
	public class ViewModelBase : INotifyPropertyChanged, IDataErrorInfo
	{
		public ViewModelBase()
		{
			Errors = new Dictionary<string, string>();
		}

		public virtual bool HasErrors
		{
			get { return (Errors.Count > 0); }
		}

		public virtual string GetError(string propertyName)
		{
			string ret;
			return Errors.TryGetValue(propertyName, out ret) ? ret : null;
		}

		public virtual bool IsDirty { get; set; }

		protected Dictionary<string, string> Errors { get;  private set; }

		/// <summary>
		/// A null or empty message clears the entry instead of storing it.
		/// </summary>
		protected void SetError(string propertyName, string message)
		{
			if (string.IsNullOrEmpty(message))
				Errors.Remove(propertyName);
			else
				Errors[propertyName] = message;
		}


		/// <summary>
		/// Called from a property setter, propertyName is filled in with that property's name.
		/// </summary>
		protected void SetErrorMsg(string message = null, [CallerMemberName] string propertyName = null)
		{
			SetError(propertyName, message);
		}
		protected void ResetError([CallerMemberName] string propertyName = null)
		{
			SetError(propertyName, null);
		}

		/// <summary>
		/// Invokes Propertychanged event
		/// </summary>
		/// <param name="propertyName">The name of the property that changed</param>
		protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

        public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>Sets property using expression</summary>
		/// <typeparam name="T">The property's type</typeparam>
		/// <param name="expr">Title = "A great title"; title would be referencedT</param>
		/// <param name="value">The value to set field</param>
		/// <param name="propertyNames">Array of properties to raise propertyChanged</param>
		/// <returns>if the value has changed</returns>
		protected bool HandlePropertyChange<T>(Expression<Func<T>> expr, T value, params string[] propertyNames)
		{
			// Expects a two-level access such as () => Model.Title, where Model is a field or
			// property of this object.
			if (expr.NodeType != ExpressionType.Lambda)
				throw new ArgumentException("Value must be a lamda expression", "expr");

			if (!(expr.Body is MemberExpression))
				throw new ArgumentException("The body of the expression must be a memberref", "expr");

			MemberExpression me = (MemberExpression)expr.Body;
			// Throws InvalidCastException for a one-level lambda like () => Title, because the
			// inner expression is not a member access.
			MemberExpression ctner = (MemberExpression)me.Expression;

			object target;

			// The container is read from this instance, so it must be declared on this view model.
			FieldInfo fi = ctner.Member as FieldInfo;
			if (fi != null)
				target = fi.GetValue(this);
			else
			{
				PropertyInfo pi = ctner.Member as PropertyInfo;
				if (pi == null)
					throw new InvalidOperationException("Member reference must point to property on field.");
				target = pi.GetValue(this, new object[] { });
			}

			fi = me.Member as FieldInfo;
			if (fi != null)
			{
				T current = (T)fi.GetValue(target);

				// An equal value causes no write and no notification.
				if (EqualityComparer<T>.Default.Equals(value, current))
					return false;

				fi.SetValue(target, value);
			}
			else
			{
				PropertyInfo pi = me.Member as PropertyInfo;
				if (pi == null)
					throw new InvalidOperationException("Member reference must point to property on field.");

				T current = (T)pi.GetValue(target, new object[] { });

				if (EqualityComparer<T>.Default.Equals(value, current))
					return false;

				pi.SetValue(target, value, new object[] { });
			}

			// Only the listed names are raised. An empty list writes the value silently.
			foreach (string name in propertyNames)
				OnPropertyChanged(name);

			return true;
		}

		/// <summary>
		/// Sets property using expression where the property name is extracted from the expression tree
		/// </summary>
		/// <returns>if the value has changed</returns>
		protected bool SetValue<T>(Expression<Func<T>> expr, T value, [CallerMemberName] string propertyName = null)
		{
			// The property name is raised, not the member name inside the expression.
			return HandlePropertyChange(expr, value, propertyName);
		}

		/// <summary>
		/// Sets property using reference (ref) and raises propertyChanged event
		/// </summary>
		/// <returns>if the value has changed</returns>
		protected bool SetValue<T>(ref T prop, T value, Action propChanged = null, [CallerMemberName] string propertyName = null)
		{
			// propChanged runs after PropertyChanged, and only when the value actually changed.
			if (EqualityComparer<T>.Default.Equals(prop, value))
				return false;

			prop = value;
			OnPropertyChanged(propertyName);

			if (propChanged != null)
				propChanged();

			return true;
		}
	
	
	
	
	
	
    #region IDataErrorInfo

    public string this[string columnName]
			{
				get { return GetError(columnName); }
			}

			public string Error
			{
				// Dictionary order is unspecified, so which error appears here is not fixed.
				get { return (Errors.Any()) ? Errors.First().Value : null; }
			}

    #endregion

    
	}
}
