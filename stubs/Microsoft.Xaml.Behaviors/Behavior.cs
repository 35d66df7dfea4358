// Plain stand-in for the XAML behaviors library: a behavior attaches to one element, and the
// Interaction.Behaviors attached collection attaches its behaviors to the element that holds it.
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : Animatable
    {
        public DependencyObject AssociatedObjectBase { get; private set; }

        /// <summary>
        /// A second Attach to another object, or to one that is not of the behavior's type, is
        /// taken here without a check; Microsoft.Xaml.Behaviors throws InvalidOperationException in
        /// both cases.
        /// </summary>
        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObjectBase = dependencyObject;
            OnAttachedBase();
        }

        public void Detach()
        {
            OnDetachingBase();
            AssociatedObjectBase = null;
        }

        private protected abstract void OnAttachedBase();

        private protected abstract void OnDetachingBase();

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedObjectBase;

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        private protected override void OnAttachedBase()
        {
            OnAttached();
        }

        private protected override void OnDetachingBase()
        {
            OnDetaching();
        }
    }

    /// <summary>A freezable collection, so the behaviors' bindings see the owner's data context.</summary>
    public class BehaviorCollection : FreezableCollection<Behavior>
    {
        internal DependencyObject Owner { get; set; }

        public BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Owner == null)
            {
                return;
            }

            foreach (Behavior behavior in e.OldItems ?? Array.Empty<Behavior>())
            {
                behavior.Detach();
            }

            foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>())
            {
                behavior.Attach(Owner);
            }
        }
    }

    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached("ShadowBehaviors",
            typeof(BehaviorCollection), typeof(Interaction), new FrameworkPropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection { Owner = obj };
                obj.SetValue(BehaviorsProperty, behaviors);
            }

            return behaviors;
        }
    }
}
