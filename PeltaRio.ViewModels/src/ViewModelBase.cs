/*
 * Lets view models tell bindings when a property changes. Property setters pass through Set, which
 * stores a new value and raises PropertyChanged under the caller's member name. Code can also
 * raise the event directly, by name or by a property-access lambda.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System;

namespace PeltaRio.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool Set<T>(ref T storage, T value, string columnName = null, 
            [CallerMemberName]string propertyName = null)
        {
            // object.Equals treats two nulls as equal and otherwise uses the type's Equals, so
            // assigning an equal value raises nothing and returns false.
            if (object.Equals(storage, value))
                return false;

            storage = value;
            this.RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Copying the delegate first keeps the null check and the call on the same snapshot if
            // a handler unsubscribes in between.
            PropertyChangedEventHandler handlers = this.PropertyChanged;

            if (handlers == null)
                return;
            else
                handlers(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            PropertyChangedEventHandler handlers = this.PropertyChanged;

            if (handlers == null)
                return;
            else
            {
                // For () => Name the body is a MemberExpression, so "Name" is raised; any other
                // body falls back to the lambda's own Name.
                MemberExpression member = property.Body as MemberExpression;
                string name = member != null ? member.Member.Name : property.Name;
                handlers(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
