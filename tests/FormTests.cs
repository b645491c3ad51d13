/*
 * Drives the real windows over an in-memory organization read from organization.xml, through their
 * internal fields and PerformClick, and compares grid contents as strings. Each test builds its
 * own service. Tests that reopen a window on the same service check what was actually written
 * back. Carl is the user picked in the main window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CrmStandIn;
using PersonalViewManager.DataClasses;
using Xunit;

namespace PersonalViewManager.Tests
{
    public class FormTests
    {
        static readonly Guid Carl = new Guid("10000000-0000-0000-0000-000000000003");

        static MainForm OpenMainForm(StandInService service, Guid? userId = null)
        {
            MainForm form = new MainForm(service);
            form.Show();
            // Selecting the user runs LoadViews, so the grid is already filled when the form is
            // returned.
            if (userId != null) form.usersComboBox.SelectedItem = form.users.Single(u => u.UserId == userId.ToString());
            return form;
        }

        static StandInService SampleOrganization() => new StandInService("organization.xml");

        /// <summary>
        /// Each row becomes its cell values from firstColumn on, joined by a bar. In the main grid,
        /// skipping column 0 drops the image column. In the sharing grid the rights follow as Read,
        /// Write, Delete, Append, Assign, Share.
        /// </summary>
        static string[] Rows(DataGridView grid, int firstColumn) => grid.Rows.Cast<DataGridViewRow>()
            .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Skip(firstColumn).Select(c => c.Value))).ToArray();

        [Fact]
        public void OpeningReadsSignedInUserCustomizableEntitiesAndEnabledUsers()
        {
            using (MainForm form = OpenMainForm(SampleOrganization()))
            {
                Assert.Equal(new Guid("10000000-0000-0000-0000-000000000001"), form.currentUserId);
                Assert.Equal(new[] { "", "Account", "Case", "Contact" }, form.crmEntities.Select(e => e.EntityDisplayName));
                Assert.Equal(new[] { null, "Alex Admin", "Brenda Sales", "Carl Service" }, form.usersComboBox.Items.Cast<User>().Select(u => u.FullName));
            }
        }

        [Fact]
        public void ChoosingAUserShowsTheirOwnedAndSharedViewsByEntity()
        {
            using (MainForm form = OpenMainForm(SampleOrganization(), Carl))
            {
                Assert.Equal(new[] { "Account|My Hot Accounts|No", "Case|Open Cases by Priority|No", "Contact|Brenda's Contacts|Yes", "Contact|Carl's Contacts|No" }, Rows(form.viewsGrid, 1));
                // Row 2's path is passed through CellFormatting, which turns it into a loaded
                // image.
                Assert.IsAssignableFrom<Image>(form.viewsGrid.Rows[2].Cells[0].FormattedValue);
            }
        }

        [Fact]
        public void GrantingGivesTheSignedInUserAccessToTheSelectedViews()
        {
            using (MainForm form = OpenMainForm(SampleOrganization(), Carl))
            {
                form.viewsGrid.ClearSelection();
                // Rows 0 and 3 are selected together; both turn Yes after one grant while the
                // others stay as they were.
                form.viewsGrid.Rows[0].Selected = form.viewsGrid.Rows[3].Selected = true;
                form.grantAccessButton.PerformClick();
                Assert.Equal(new[] { "Account|My Hot Accounts|Yes", "Case|Open Cases by Priority|No", "Contact|Brenda's Contacts|Yes", "Contact|Carl's Contacts|Yes" }, Rows(form.viewsGrid, 1));
            }
        }

        // Opens the sharing window of a view in the main window's grid, as its Sharing button does.
        static SharingForm OpenSharingForm(StandInService service, string viewName)
        {
            // The main window is disposed on return; the sharing window keeps the view and user
            // list it was given. It is built directly because the Sharing button uses ShowDialog,
            // which would block here.
            using (MainForm mainForm = OpenMainForm(service, Carl))
            {
                UserQuery view = mainForm.viewsGrid.Rows.Cast<DataGridViewRow>().Select(r => (UserQuery)r.DataBoundItem).Single(v => v.UserQueryName == viewName);
                SharingForm form = new SharingForm(view, mainForm.users, service);
                form.Show();
                return form;
            }
        }

        [Fact]
        public void SharingButtonOpensTheSharingWindowListingWhoTheSelectedViewIsSharedWith()
        {
            using (MainForm form = OpenMainForm(SampleOrganization(), Carl))
            {
                form.viewsGrid.ClearSelection();
                form.viewsGrid.Rows[2].Selected = true;
                string[] shares = null;
                // PerformClick blocks in ShowDialog's modal loop, which raises Application.Idle.
                // The handler waits until the window exists and its Load has set shares, reads the
                // grid, then closes the window so PerformClick returns.
                EventHandler readAndClose = (sender, e) => { SharingForm sharing = Application.OpenForms.OfType<SharingForm>().SingleOrDefault(); if (sharing?.shares == null) return; shares = Rows(sharing.sharesGrid, 0); sharing.Close(); };
                Application.Idle += readAndClose;
                form.sharingButton.PerformClick();
                Application.Idle -= readAndClose;
                Assert.Equal(new[] { "Alex Admin|True|False|False|False|False|True", "Carl Service|True|True|True|True|True|True" }, shares);
            }
        }

        [Fact]
        public void AddingAUserAddsANewRowForTheView()
        {
            using (SharingForm form = OpenSharingForm(SampleOrganization(), "My Hot Accounts"))
            {
                form.usersComboBox.SelectedItem = form.usersComboBox.Items.Cast<User>().Single(u => u.FullName == "Alex Admin");
                form.addButton.PerformClick();
                ShareAccess added = form.shares.Last();
                Assert.Equal("Alex Admin|False|False|False|False|False|False", Rows(form.sharesGrid, 0).Last());
                // The new row takes the view's id and name and starts with no rights.
                Assert.Equal("True|20000000-0000-0000-0000-000000000001|My Hot Accounts", string.Join("|", added.IsNewRow, added.UserQueryId, added.UserQueryName));
            }
        }

        [Fact]
        public void RemovingARowMovesItToTheRemoveListAndClosingWithoutSaveKeepsIt()
        {
            StandInService service = SampleOrganization();
            using (SharingForm form = OpenSharingForm(service, "My Hot Accounts"))
            {
                form.sharesGrid.Rows[0].Selected = true;
                form.removeButton.PerformClick();
                Assert.Empty(Rows(form.sharesGrid, 0));
                Assert.Equal("Carl Service", form.removeList.Single().UserName);
            }
            // A second window on the same service still lists Carl, so Remove alone sent nothing.
            using (SharingForm form = OpenSharingForm(service, "My Hot Accounts"))
                Assert.Equal(new[] { "Carl Service|True|False|False|True|False|False" }, Rows(form.sharesGrid, 0));
        }

        [Fact]
        public void SaveRevokesRemovedRowsAndGrantsTheRest()
        {
            StandInService service = SampleOrganization();
            using (SharingForm form = OpenSharingForm(service, "Brenda's Contacts"))
            {
                form.sharesGrid.Rows[0].Selected = true;
                form.removeButton.PerformClick();
                form.usersComboBox.SelectedItem = form.usersComboBox.Items.Cast<User>().Single(u => u.FullName == "Brenda Sales");
                form.addButton.PerformClick();
                // Cell 2 is Write on the added Brenda row; cell 6 is Share on Carl's row, which
                // moved to row 0 when the first row was removed.
                form.sharesGrid.Rows[1].Cells[2].Value = true;
                form.sharesGrid.Rows[0].Cells[6].Value = false;
                form.saveButton.PerformClick();
                // Save closed the window, which happens only when no fault was raised.
                Assert.False(form.Visible);
            }
            using (SharingForm form = OpenSharingForm(service, "Brenda's Contacts"))
                Assert.Equal(new[] { "Brenda Sales|True|True|False|False|False|False", "Carl Service|True|True|True|True|True|False" }, Rows(form.sharesGrid, 0));
        }
    }
}
