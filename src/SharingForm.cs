/*
 * Edits who one view is shared with, keeping every change local until Save. Load binds the grid to
 * a BindingList of the current shares, so rows added or removed through shares show at once.
 * Removed rows are also kept in removeList. Save revokes removeList, then grants every remaining
 * row, then closes; closing without Save sends nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk.Client;
using PersonalViewManager.DataClasses;
using PersonalViewManager.Helpers;

namespace PersonalViewManager
{
    /// <summary>
    /// Sharing window of one personal view: who it is shared with and with which rights
    /// </summary>
    class SharingForm : Form
    {
        readonly UserQuery view;
        readonly OrganizationServiceProxy proxy;
        internal readonly List<ShareAccess> removeList = new List<ShareAccess>();
        internal BindingList<ShareAccess> shares;
        internal DataGridView sharesGrid;
        internal ComboBox usersComboBox;
        internal Button addButton;
        internal Button removeButton;
        internal Button saveButton;

        internal SharingForm(UserQuery view, IList<User> users, OrganizationServiceProxy proxy)
        {
            this.view = view;
            this.proxy = proxy;
            InitializeComponent();
            usersComboBox.DataSource = users;
        }

        void InitializeComponent()
        {
            sharesGrid = new DataGridView() { Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            sharesGrid.Columns.Add(new DataGridViewTextBoxColumn() { DataPropertyName = "UserName", HeaderText = "User", ReadOnly = true, FillWeight = 300 });
            foreach (string right in new[] { "Read", "Write", "Delete", "Append", "Assign", "Share" })
                sharesGrid.Columns.Add(new DataGridViewCheckBoxColumn() { DataPropertyName = "Has" + right, HeaderText = right });
            usersComboBox = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "FullName", Width = 200 };
            addButton = new Button() { Text = "Add user", AutoSize = true };
            removeButton = new Button() { Text = "Remove user", AutoSize = true };
            saveButton = new Button() { Text = "Save", AutoSize = true };
            FlowLayoutPanel buttonsPanel = new FlowLayoutPanel() { Dock = DockStyle.Bottom, AutoSize = true };
            buttonsPanel.Controls.AddRange(new Control[] { usersComboBox, addButton, removeButton, saveButton });
            Controls.AddRange(new Control[] { sharesGrid, buttonsPanel });
            Text = "Sharing of " + view.UserQueryName;
            ClientSize = new System.Drawing.Size(650, 350);
            Load += SharingForm_Load;
            addButton.Click += AddButton_Click;
            removeButton.Click += RemoveButton_Click;
            saveButton.Click += SaveButton_Click;
        }

        void SharingForm_Load(object sender, EventArgs e)
        {
            MainForm.ShowErrors(() => sharesGrid.DataSource = shares = new BindingList<ShareAccess>(CrmHelper.GetUsersToWhichViewsAreShared(view, proxy)));
        }

        void AddButton_Click(object sender, EventArgs e)
        {
            User user = (User)usersComboBox.SelectedItem;
            shares.Add(new ShareAccess() { UserName = user.FullName, UserId = new Guid(user.UserId), UserQueryId = view.UserQueryId, UserQueryName = view.UserQueryName, IsNewRow = true });
        }

        void RemoveButton_Click(object sender, EventArgs e)
        {
            // The selection is copied first because removing from shares changes SelectedRows
            // during the loop.
            foreach (ShareAccess share in sharesGrid.SelectedRows.Cast<DataGridViewRow>().Select(r => (ShareAccess)r.DataBoundItem).ToList())
            {
                removeList.Add(share);
                shares.Remove(share);
            }
        }

        void SaveButton_Click(object sender, EventArgs e)
        {
            // Commits a checkbox still being edited so its value reaches the bound ShareAccess
            // before it is sent.
            sharesGrid.EndEdit();
            MainForm.ShowErrors(() =>
            {
                // Removed rows are handled before the remaining ones. A fault skips Close, so the
                // window stays open and Save can be tried again.
                CrmHelper.RemoveAccessRights(removeList, proxy);
                CrmHelper.GrantAccessRights(shares.ToList(), proxy);
                Close();
            });
        }
    }
}
