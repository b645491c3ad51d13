/*
 * Shows the personal views of the user picked in the combo box and lets the signed-in user take
 * access to them or edit their sharing. Load reads the signed-in user's id, the entities and the
 * users through CrmHelper. Binding the users list selects an entry, and each selection change runs
 * LoadViews, which rebinds the grid. The grant button grants the selected views to the signed-in
 * user and then reloads. The sharing button and a double-click open a modal SharingForm, and
 * ShowErrors shows CRM faults in a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk.Client;
using PersonalViewManager.DataClasses;
using PersonalViewManager.Helpers;

namespace PersonalViewManager
{
    /// <summary>
    /// Main window: pick a user, see the personal views that user owns or that are shared with
    /// them, take access to them or open their sharing
    /// </summary>
    class MainForm : Form
    {
        readonly OrganizationServiceProxy proxy;
        readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
        internal Guid currentUserId;
        internal List<CrmEntity> crmEntities;
        internal IList<User> users;
        internal ComboBox usersComboBox;
        internal DataGridView viewsGrid;
        internal Button grantAccessButton;
        internal Button sharingButton;

        internal MainForm(OrganizationServiceProxy proxy)
        {
            this.proxy = proxy;
            InitializeComponent();
        }

        void InitializeComponent()
        {
            usersComboBox = new ComboBox() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "FullName" };
            viewsGrid = new DataGridView() { Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            viewsGrid.Columns.Add(new DataGridViewImageColumn() { DataPropertyName = "ImageUrl", FillWeight = 15, DefaultCellStyle = { NullValue = null } });
            viewsGrid.Columns.Add(new DataGridViewTextBoxColumn() { DataPropertyName = "CrmEntityDisplayName", HeaderText = "Entity" });
            viewsGrid.Columns.Add(new DataGridViewTextBoxColumn() { DataPropertyName = "UserQueryName", HeaderText = "View" });
            viewsGrid.Columns.Add(new DataGridViewTextBoxColumn() { DataPropertyName = "IsShared", HeaderText = "IsShared", FillWeight = 40 });
            grantAccessButton = new Button() { Text = "Grant me access", AutoSize = true };
            sharingButton = new Button() { Text = "Sharing...", AutoSize = true };
            FlowLayoutPanel buttonsPanel = new FlowLayoutPanel() { Dock = DockStyle.Bottom, AutoSize = true };
            buttonsPanel.Controls.AddRange(new Control[] { grantAccessButton, sharingButton });
            Controls.AddRange(new Control[] { viewsGrid, usersComboBox, buttonsPanel });
            Text = "Personal View Manager";
            ClientSize = new Size(700, 450);
            Load += MainForm_Load;
            usersComboBox.SelectedIndexChanged += UsersComboBox_SelectedIndexChanged;
            viewsGrid.CellFormatting += ViewsGrid_CellFormatting;
            viewsGrid.CellDoubleClick += SharingButton_Click;
            grantAccessButton.Click += GrantAccessButton_Click;
            sharingButton.Click += SharingButton_Click;
        }

        /// <summary>
        /// Runs a CRM call, showing a service error in a message box
        /// </summary>
        internal static void ShowErrors(Action crmCall)
        {
            // Only FaultException and its subclasses are caught. A fault stops the rest of the
            // lambda, so for example the grid is not reloaded after a failed grant.
            try { crmCall(); }
            catch (FaultException ex) { MessageBox.Show(ex.Message, "CRM error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        void MainForm_Load(object sender, EventArgs e)
        {
            ShowErrors(() =>
            {
                currentUserId = CrmHelper.GetCurrentLoggedInId(proxy);
                crmEntities = CrmHelper.GetCrmEntities(proxy);
                users = CrmHelper.GetSystemUsers(proxy);
                // Set last: binding the list can raise SelectedIndexChanged, and LoadViews then
                // needs currentUserId and crmEntities.
                usersComboBox.DataSource = users;
            });
        }

        void UsersComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowErrors(LoadViews);
        }

        void LoadViews()
        {
            Guid userId = new Guid(((User)usersComboBox.SelectedItem).UserId);
            List<UserQuery> userQueries = CrmHelper.ReadUsersPersonalViews(userId, proxy);
            // The signed-in user's views also go to the merge; in the tests the last grid column
            // turns Yes once the signed-in user holds a view.
            List<UserQuery> currentUserQueries = CrmHelper.ReadUsersPersonalViews(currentUserId, proxy);
            viewsGrid.DataSource = CrmHelper.PopulateEntityWithUserQueries(crmEntities, userQueries, currentUserQueries);
        }

        void ViewsGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            string imageUrl = e.Value as string;
            if (e.ColumnIndex != 0 || imageUrl == null) return;
            // Images are cached by path, so each file is loaded once; paths are relative to the
            // application folder.
            if (!images.ContainsKey(imageUrl))
                images[imageUrl] = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, imageUrl));
            e.Value = images[imageUrl];
        }

        List<UserQuery> SelectedViews()
        {
            return viewsGrid.SelectedRows.Cast<DataGridViewRow>().Select(r => (UserQuery)r.DataBoundItem).ToList();
        }

        void GrantAccessButton_Click(object sender, EventArgs e)
        {
            ShowErrors(() =>
            {
                CrmHelper.GrantAccessToPersonalView(SelectedViews(), currentUserId, proxy);
                LoadViews();
            });
        }

        void SharingButton_Click(object sender, EventArgs e)
        {
            // Only the first selected row is used; with nothing selected, nothing opens.
            UserQuery view = SelectedViews().FirstOrDefault();
            if (view != null)
                using (SharingForm sharingForm = new SharingForm(view, users, proxy)) sharingForm.ShowDialog(this);
        }
    }
}
