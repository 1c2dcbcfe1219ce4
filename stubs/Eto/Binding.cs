// Stand-in for Eto.Forms, which NuGet does not serve here: binding a control's property to a property of its DataContext.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Eto.Forms
{
    public static class Binding
    {
        public static IndirectBinding<TValue> Property<T, TValue>(Expression<Func<T, TValue>> propertyExpression)
        {
            var property = PropertyOf(propertyExpression);
            return new IndirectBinding<TValue>(property, source => (TValue)property.GetValue(source), (source, value) => property.SetValue(source, value));
        }

        // The property that a selector such as x => x.Name, or x => (object)x.Name, reads.
        internal static PropertyInfo PropertyOf(LambdaExpression selector)
        {
            var body = selector.Body is UnaryExpression convert ? convert.Operand : selector.Body;
            return (PropertyInfo)((MemberExpression)body).Member;
        }
    }

    public class IndirectBinding<T>
    {
        internal IndirectBinding(PropertyInfo property, Func<object, T> getValue, Action<object, T> setValue)
        {
            Property = property;
            GetValue = getValue;
            SetValue = setValue;
        }

        internal PropertyInfo Property { get; }
        internal Func<object, T> GetValue { get; }
        internal Action<object, T> SetValue { get; }

        // A converted binding only shows the source's value: it does not write back.
        public IndirectBinding<TNew> Convert<TNew>(Func<T, TNew> toValue)
        {
            return new IndirectBinding<TNew>(Property, source => toValue(GetValue(source)), null);
        }
    }

    public static class BindableExtensions
    {
        // The control's property shows the DataContext's property, and follows its PropertyChanged;
        // where the user changes the control's property, it is written back to the DataContext.
        public static void BindDataContext<TWidget, TValue>(this TWidget control, Expression<Func<TWidget, TValue>> controlProperty, IndirectBinding<TValue> dataContextBinding)
            where TWidget : Control
        {
            var target = Binding.PropertyOf(controlProperty);
            INotifyPropertyChanged source = null;
            PropertyChangedEventHandler sourceChanged = (sender, e) =>
            {
                if (e.PropertyName == dataContextBinding.Property.Name)
                    target.SetValue(control, dataContextBinding.GetValue(sender));
            };
            control.DataContextChanged += () =>
            {
                if (source != null)
                    source.PropertyChanged -= sourceChanged;
                source = control.DataContext as INotifyPropertyChanged;
                if (source != null)
                    source.PropertyChanged += sourceChanged;
                if (control.DataContext != null)
                    target.SetValue(control, dataContextBinding.GetValue(control.DataContext));
            };
            control.UserChanged += property =>
            {
                if (property == target.Name && control.DataContext != null && dataContextBinding.SetValue != null)
                    dataContextBinding.SetValue(control.DataContext, (TValue)target.GetValue(control));
            };
        }
    }
}
