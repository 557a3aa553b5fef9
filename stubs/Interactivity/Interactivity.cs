/*
 * Stand-in for System.Windows.Interactivity (not served by any registry): behaviors attached to an
 * element from XAML through Interaction.Behaviors. The collection is a Freezable set on the
 * element, so the behaviors' bindings see the element's DataContext.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity
{
    public abstract class Behavior : Animatable
    {
        protected DependencyObject AssociatedObjectBase { get; private set; }

        /// <summary>
        /// System.Windows.Interactivity throws when a behavior is attached to a second object or to
        /// one that is not of its type T; this stub attaches to any object, so a wrong type only
        /// fails when AssociatedObject is read.
        /// </summary>
        internal void Attach(DependencyObject target)
        {
            AssociatedObjectBase = target;
            OnAttached();
        }

        internal void Detach()
        {
            OnDetaching();
            AssociatedObjectBase = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedObjectBase;
    }

    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private DependencyObject _owner;

        public BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        internal void Attach(DependencyObject owner)
        {
            _owner = owner;
            foreach (var behavior in this) behavior.Attach(owner);
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_owner == null) return;
            if (e.OldItems != null) foreach (Behavior b in e.OldItems) b.Detach();
            if (e.NewItems != null) foreach (Behavior b in e.NewItems) b.Attach(_owner);
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection();
    }

    public static class Interaction
    {
        public static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction),
            new FrameworkPropertyMetadata(null, (d, e) => ((BehaviorCollection)e.NewValue)?.Attach(d)));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }
}
