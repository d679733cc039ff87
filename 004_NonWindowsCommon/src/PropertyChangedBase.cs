/*
 * Supplies INotifyPropertyChanged raising for view models, naming the changed property either by
 * string or by a lambda such as () => Name.
 */
namespace NonWindowsCommon
{
    using System;
    using System.Linq.Expressions;
    using System.ComponentModel;

    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyOfPropertyChange<T>(Expression<Func<T>> expression)
        {
            // The cast throws InvalidCastException unless the lambda body is a member access; ()
            // => Title yields "Title".
            var memberExpression = (MemberExpression)expression.Body;
            var propertyName = memberExpression.Member.Name;

            NotifyOfPropertyChange(propertyName);
        }

        protected void NotifyOfPropertyChange(string propertyName)
        {
            // Reading the event into a local keeps a handler removed between the null check and
            // the call from causing a null dereference.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
