/*
 * Shows the real LoginForm modally on the shared UI thread, fills its controls once it is shown,
 * clicks its buttons and checks the FormResponse it leaves. ShowAndFill ties these steps together,
 * so each test only says what to type and click.
 */
using System;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    /// <summary>The sign-in form shown for real (under Xvfb), filled in and clicked while it is up.</summary>
    [Collection("AddIn")]
    public class LoginFormTests
    {
        public LoginFormTests(TestEnvironment environment) { }

        /// <summary>
        /// Shown fires inside ShowDialog's modal loop, so the action runs while the form is up;
        /// ShowDialog returns once a button closes it, and Response is read before the form is
        /// disposed.
        /// </summary>
        private static FormResponse ShowAndFill(Action<LoginForm> whileShown) => UiThread.Invoke(() =>
        {
            using (var form = new LoginForm())
            {
                form.Shown += (sender, e) => whileShown(form);
                form.ShowDialog();
                return form.Response;
            }
        });

        [Fact]
        public void SignIn_GivesWhatWasEntered_ForAPlainEnvironment()
        {
            var response = ShowAndFill(form =>
            {
                // The environment list holds plain strings, so an item is chosen by its name.
                form.environmentBox.SelectedItem = "GOV";
                form.emailBox.Text = "ada@dorbenor.example";
                form.passwordBox.Text = "Correct-Horse-1";
                form.signInButton.PerformClick();
            });

            Assert.False(response.IsCancelled);
            Assert.Equal("GOV", response.SelectedEnvironment);
            Assert.Equal("ada@dorbenor.example", response.Email);
            Assert.Equal("Correct-Horse-1", response.Password);
            // SSO stays off unless its box is checked.
            Assert.False(response.UseSSOLogin);
        }

        [Fact]
        public void SignIn_WithCustom_GivesTheCompanysEnvironmentKey()
        {
            var response = ShowAndFill(form =>
            {
                // Choosing Custom makes the company name decide the environment.
                form.environmentBox.SelectedItem = "Custom";
                form.companyBox.Text = "DorBenor";
                form.ssoBox.Checked = true;
                form.signInButton.PerformClick();
            });

            Assert.False(response.IsCancelled);
            // The key is the prefixed company name in lower case, while the company name itself is
            // kept as typed.
            Assert.Equal("Custom:dorbenor", response.SelectedEnvironment);
            Assert.Equal("DorBenor", response.CompanyName);
            Assert.True(response.UseSSOLogin);
        }

        [Fact]
        public void AnUnknownCompany_KeepsTheFormOpen_AndCancelGivesIsCancelled()
        {
            bool stayedOpen = false;
            string message = null;

            var response = ShowAndFill(form =>
            {
                form.environmentBox.SelectedItem = "Custom";
                form.companyBox.Text = "nobody";
                form.signInButton.PerformClick();
                // Right after the click the form is still visible with no result, so the unknown
                // company kept the dialog open.
                stayedOpen = form.Visible && form.DialogResult == System.Windows.Forms.DialogResult.None;
                // The message label names the company that was refused.
                message = form.messageLabel.Text;
                form.cancelSignInButton.PerformClick();
            });

            Assert.True(stayedOpen);
            Assert.Contains("nobody", message);
            // Cancel closes the form with a response marked as cancelled.
            Assert.True(response.IsCancelled);
        }
    }
}
