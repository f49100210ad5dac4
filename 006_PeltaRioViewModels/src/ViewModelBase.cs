using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System;

namespace PeltaRio.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        private PropertyChangedEventHandler mcPropertyHandlers;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler      expected;
                PropertyChangedEventHandler      current = this.mcPropertyHandlers;

                do
                {
                    expected = current;
                    PropertyChangedEventHandler      combined = (PropertyChangedEventHandler) Delegate.Combine(expected, value);
                    // The swap succeeds only if no other thread replaced the list since it was
                    // read. Otherwise the loop retries with the newer list, so concurrent
                    // subscriptions are never lost.
                    current = System.Threading.Interlocked.CompareExchange(ref this.mcPropertyHandlers, combined, expected);
                }
                while (current != expected);
            }
            remove
            {
                PropertyChangedEventHandler      current = this.mcPropertyHandlers;
                PropertyChangedEventHandler      expected;

                do
                {
                    expected = current;
                    PropertyChangedEventHandler      reduced = (PropertyChangedEventHandler) Delegate.Remove(expected, value);
                    // Removal uses the same retry rule. Removing a handler that was never added
                    // leaves the list unchanged and still ends the loop.
                    PropertyChangedEventHandler      previous = System.Threading.Interlocked.CompareExchange(ref this.mcPropertyHandlers, reduced, expected);
                    current = previous;
                }
                while (current != expected);
            }
        }

        protected bool Set<T>(ref T storage, T value, string columnName = null, 
            [CallerMemberName]string propertyName = null)
        {
            // Two nulls count as equal, so assigning null to null stores and raises nothing.
            if (object.Equals(storage, value))
                return false;

            storage = value;
            this.RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Reads the list once, so an unsubscribe on another thread cannot null it between the
            // check and the call.
            PropertyChangedEventHandler      handlers = this.mcPropertyHandlers;

            if (handlers == null)
                return;
            else
                handlers((object)this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            PropertyChangedEventHandler      handlers = this.mcPropertyHandlers;

            if (handlers == null)
                return;
            else
            {
                MemberExpression member = property.Body as MemberExpression;
                // A body that is not a plain member access, such as a conversion or method call,
                // falls back to the lambda's own name.
                string name = member != null ? member.Member.Name : property.Name;
                handlers((object)this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
