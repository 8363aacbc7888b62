/*
 * Attached properties that let a PasswordBox's password take part in data binding through
 * BoundPassword. Setting BindPassword to true subscribes to the box's PasswordChanged, which
 * copies typed text into BoundPassword, and changes made to BoundPassword from outside are written
 * back into the box. The private UpdatingPassword flag marks copies coming from the box, so they
 * are not written back into it.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroVan
{
    internal class PasswordBoxAssistant
    {
        #region Property

        /// <summary>
        /// Takes effect only on a PasswordBox whose BindPassword is already true; a value set
        /// earlier is not pushed into the box when BindPassword later turns on.
        /// </summary>
        public static readonly DependencyProperty BoundPassword = DependencyProperty.RegisterAttached(
            "BoundPassword", typeof(string), typeof(PasswordBoxAssistant), new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

        public static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached(
            "BindPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false, OnBindPasswordChanged));

        private static readonly DependencyProperty UpdatingPassword = DependencyProperty.RegisterAttached(
            "UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false));

        #endregion

        #region Handle

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox box = d as PasswordBox;

            if (d == null || !GetBindPassword(d))
            {
                return;
            }

            // The handler is removed while Password is written so the write does not feed back
            // into BoundPassword through PasswordChanged, and it is added again afterwards.
            box.PasswordChanged -= HandlePasswordChanged;

            string newPassword = (string)e.NewValue;

            // When the change came from HandlePasswordChanged, the box already holds this text, so
            // the write is skipped. For example, typing "ab" sets the flag, copies "ab" into
            // BoundPassword and leaves the box untouched.
            if (!GetUpdatingPassword(box))
            {
                box.Password = newPassword;
            }

            box.PasswordChanged += HandlePasswordChanged;
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox box = dp as PasswordBox;

            if (box == null)
            {
                return;
            }

            bool wasBound = (bool)(e.OldValue);
            bool needToBind = (bool)(e.NewValue);

            // The property callback runs only when the value actually changes, so each
            // false-to-true or true-to-false step adds or removes the handler once.
            if (wasBound)
            {
                box.PasswordChanged -= HandlePasswordChanged;
            }

            if (needToBind)
            {
                box.PasswordChanged += HandlePasswordChanged;
            }
        }

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox box = sender as PasswordBox;

            // set a flag to indicate that we are updating the password
            SetUpdatingPassword(box, true);
            // push the new password into the BoundPassword property
            SetBoundPassword(box, box.Password);
            // Clearing the flag lets later changes from outside be written into the box again.
            SetUpdatingPassword(box, false);
        }

        #endregion

        #region Set / Get

        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }

        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(BindPassword);
        }

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }

        #endregion
    }
}
