/*
 * Provides property-change notification for bindable models and equality helpers that handle null.
 * SetProperty compares the old and new values through EquatableEquals and raises PropertyChanged
 * only when they differ.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ServicesClassLibrary
{
    [Windows.Foundation.Metadata.WebHostHidden]
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns false and raises nothing when the values are equal. Otherwise it assigns first
        /// and then notifies, so handlers read the new value. The calling property's name fills
        /// propertyName automatically.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            if (storage.EquatableEquals(value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Starts with an empty handler, so the unguarded call in OnPropertyChanged has a target
        /// even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public static class CommonExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals<T>(this T left, T right) where T : IEquatable<T>
        {
            if (left is null && right is null)
            {
                return true;
            }

            if (left != null)
            {
                return left.Equals(right);
            }

            return right.Equals(left);
        }

        /// <summary>
        /// Uses IEquatable&lt;T&gt; on whichever side is non-null and implements it, and otherwise
        /// falls back to object.Equals, which also returns true for two nulls. Enums do not
        /// implement IEquatable&lt;T&gt;, so they take the fallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool EquatableEquals<T>(this T left, T right)
        {
            if (left is IEquatable<T> l)
            {
                return l.Equals(right);
            }

            if (right is IEquatable<T> r)
            {
                return r.Equals(left);
            }

            return object.Equals(left, right);
        }
    }
}
