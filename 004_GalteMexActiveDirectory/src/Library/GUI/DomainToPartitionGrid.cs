using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using log4net;

using GalteMex.ExceptionMessageBox;

namespace GalteMex.ActiveDirectory.Library.GUI
{
    /// <summary>
    /// Shows a grid of the domains in the forest with their token settings.
    /// </summary>
    public partial class DomainToPartitionGrid : UserControl
    {
        private static ILog log = LogManager.GetLogger(typeof(DomainToPartitionGrid));

        /// <summary>
        /// This list is a constant, but based on the way we use it with databinding,
        /// a newly allocated list is used each time we reload.
        /// </summary>
        private volatile IEnumerable<DomainContextView> _domains;


        /// <summary>
        /// Dummy domain we show in designer. We can't show the real domains
        /// in a reasonable way, because it would required too much
        /// configuration, just to view the designer, and anyway does not
        /// work on all machines. Can't use Mono to simulate domain, since
        /// it uses Windows API for this.
        /// </summary>
        private class DummyDomainContext : IDomainContext
        {
            /// <summary>
            /// Every read returns a new instance, so the designer preview never needs a reachable
            /// server.
            /// </summary>
            GalteMexInstance IDomainContext.AdminInstance
            {
                get
                {
                    return new GalteMexInstance("someserver", 50001);
                }
                set
                {
                    PropertyChanged("AdminInstance", null);
                    throw new NotSupportedException(value.ToString());
                }
            }

            string IDomainContext.DnsName
            {
                // The long names widen the AllCells-sized columns in the designer preview.
                get { return "domain1.sdfa.sdfa.sdf.asd.fa.sdf.asd.fas.dfasd.fasdf.com"; }
            }

            Guid IDomainContext.DomainGUID
            {
                get { return Guid.NewGuid(); }
            }

            bool IDomainContext.IsEnabledForGalteMex
            {
                get { return true; }
            }

            string IDomainContext.NetbiosName
            {
                get { return "someverylongdomain"; }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }


        /// <summary>
        /// Creates a grid with one dummy domain in it.
        /// When DesignMode is true, this dummy domain shows.
        /// </summary>
        public DomainToPartitionGrid()
        {
            InitializeComponent();

            if (DesignMode)
            {
                _domains = new List<DomainContextView> { new DomainContextView(new DummyDomainContext(), _configSet) };
                domainContextBindingSource.DataSource = _domains;
                domainsGrid.DataSource = domainContextBindingSource;
            }
        }

        /// <summary>
        /// Must be assigned before the control loads, because every view built by the background
        /// load captures this value.
        /// </summary>
        private GalteMexConfigurationSet _configSet;

        /// <summary>
        /// Set
        /// </summary>
        public GalteMexConfigurationSet ConfigurationSet
        {
            set
            {
                _configSet = value;
            }
        }

        /// <summary>
        /// View model class, because the naked IDomainContext is not enough for view logic
        /// we need:
        /// 
        /// - To what partition is a domain mapped
        /// - Any exception that might occur while calculating.
        /// </summary>
        class DomainContextView
        {
            private GalteMexConfigurationSet _ourConfigSet;

            /// <summary>
            /// The decorated object
            /// </summary>
            public IDomainContext DomainContext { get; private set; }

            /// <summary>
            /// Convenience copy
            /// </summary>
            public string NetbiosName { get; private set; }


            /// <summary>
            /// Computed value of partition common name (custom or not)
            /// </summary>
            public string LinkedPartitionForTokens { get; private set; }


            /// <summary>
            /// Computed host instance hosting this domain and partition, or configured as primary for a domain flagged for GalteMex.
            /// </summary>
            public string AdminInstanceDisplayName { get; private set; }


            /// <summary>
            /// What happened. This text is also used for sorting, so it should be unique per error message, to be able to order by errors.
            /// </summary>
            public string Status { get; private set; }

            /// <summary>
            /// What exception happened, if any.
            /// </summary>
            public Exception Exception { get; private set; }

            /// <summary>
            /// Creates it by reading all properties
            /// </summary>
            /// <param name="dc"></param>
            /// <param name="ourConfigSet"></param>
            public DomainContextView(IDomainContext dc, GalteMexConfigurationSet ourConfigSet)
            {
                if (dc == null) throw new ArgumentNullException("dc");
                DomainContext = dc;
                _ourConfigSet = ourConfigSet;
                this.Reload();
            }


            /// <summary>
            /// Recalculates all exceptions and values again (goes to network).
            /// </summary>
            public void Reload()
            {
                // Reload is also called after the settings dialog closes, so every bound value is
                // reset first and a failed read leaves blanks, not the old values.
                IDomainContext dc = this.DomainContext;
                NetbiosName = dc.NetbiosName;
                LinkedPartitionForTokens = "";
                AdminInstanceDisplayName = "";
                Exception = null;
                try
                {
                    // Anything thrown in this block becomes the row's status; DomainWithoutSCP and
                    // DomainNotMappedToPartition count as disabled, everything else as an error
                    // with its exception kept.
                    GalteMexInstance mti = dc.AdminInstance;
                    AdminInstanceDisplayName = mti.DisplayName;

                    using (GalteMexConfigurationSet set = new GalteMexConfigurationSet(dc.AdminInstance))
                    {
                        LinkedPartitionForTokens = set.GetFirstPartitionForDomain(dc).DisplayName;
                        // This text can still be replaced below by the foreign-instance checks or
                        // by the catch blocks.
                        Status = "GalteMex enabled.";
                    }


                    // The GUID value is unused; the read only tests whether the instance can be
                    // reached. A failure is wrapped so the row gets the error status and the
                    // details name the likely cause.
                    try
                    {
                        Guid ntdsGuid = mti.NTDSGUID;
                    }
                    catch (Exception ex)
                    {
                        const string txt = "GalteMex seems enabled but probably to a foreign instance (access to it denied)";
                        throw new ApplicationException(txt, ex);
                    }

                    //maybe it doesn't have access data, but let's not consider it yet. Let's catch it only
                    //IF we have info about it, and it belongs to a foreign set:
                    if (mti.ConfigDN != _ourConfigSet.ConfigurationDN)
                    {
                        Status = "GalteMex seems enabled but to a foreign instance";
                    }
                }
                catch (DomainWithoutSCP)
                {
                    // Each status text is a distinct sort key, so rows can be grouped by outcome.
                    Status = "GalteMex disabled (Primary GalteMex Server not registered in this domain).";
                }
                catch (DomainNotMappedToPartition)
                {
                    Status = "GalteMex disabled (partition for tokens not selected).";
                }
                catch (Exception ex)
                {
                    Status = "Error, right-click for more info";
                    Exception = ex;
                }
            }


            /// <summary>
            /// Overridden Equals comparing by wrapped objects
            /// </summary>
            /// <param name="obj"></param>
            /// <returns></returns>
            public override bool Equals(object obj)
            {
                // Equality follows the wrapped domain context, so two views over the same domain
                // count as the same row.
                DomainContextView dcv = obj as DomainContextView;
                if (dcv == null) return false;
                return dcv.DomainContext.Equals(this.DomainContext);
            }


            /// <summary>
            /// Overridden GetHashCode matching Equals.
            /// </summary>
            /// <returns></returns>
            public override int GetHashCode()
            {
                // Kept in step with Equals so equal views hash alike.
                return DomainContext.GetHashCode();
            }

            public override string  ToString()
            {
 	               return "DomainContextView (NetbiosName={0} LinkedPartitionForTokens={1} AdminInstanceDisplayName={2}  Status={3} Exception={4})"
                       .F(NetbiosName, LinkedPartitionForTokens, AdminInstanceDisplayName, Status, Exception);
            }
        }


        /// <summary>
        /// As designed in the designer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DomainToPartitionGrid_Load(object sender, EventArgs e)
        {
            if (!DesignMode)
            {
                // The grid stays hidden until the background load finishes, so the user sees only
                // the loading label.
                tableLayoutPanel1.Visible = false;
                lblLoading.Visible = true;
                backgroundLoading.RunWorkerAsync();
            }
            else
            {
                _domains = new List<DomainContextView> { new DomainContextView(new DummyDomainContext(), _configSet) };
                domainContextBindingSource.DataSource = _domains;
                domainsGrid.DataSource = domainContextBindingSource;
            }
        }

        /// <summary>
        /// Sets all domains
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void backgroundLoading_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. Building each view calls Reload, so all per-domain
            // network reads happen here and not on the UI thread. Failures inside Reload's try
            // stay in the row; anything thrown outside it, such as listing the forest, ends up in
            // e.Error.
            _domains = (from dc in DomainContext.GetAllDomainsInForest()
                        select new DomainContextView(dc, _configSet)).ToList();
        }


        /// <summary>
        /// As designed in the designer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void backgroundLoading_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only a successful load is bound; on failure the grid stays hidden and only the error
            // button shows.
            if (e.Error == null)
            {
                domainContextBindingSource.DataSource = _domains;
                domainsGrid.DataSource = domainContextBindingSource;
            }

            lblLoading.Visible = false;

            //if no network access:
            btnError.Visible = (e.Error != null);
            // The button's click handler reads the exception back from Tag.
            btnError.Tag = e.Error; //passed to handler
            tableLayoutPanel1.Visible = (e.Error == null);
        }


        /// <summary>
        /// As designed in the designer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnError_Click(object sender, EventArgs e)
        {
            var btn = (Button)sender;
            var ex = (Exception)btn.Tag;

            // Tag is null when the load succeeded, and then nothing is shown.
            if (ex != null)
                using (var emb = new GalteMex.ExceptionMessageBox.ExceptionMessageBox(ex))
                {
                    emb.ShowDialog(this);
                }
        }


        /// <summary>
        /// As designed in the designer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void domainsGrid_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // The type test uses the innermost exception, but the row's error text below uses the
            // outer one.
            var x = e.Exception.Innermost();
            log.DebugFormat("domainsGrid_DataError at row {0}, context={1}, exception={2}", e.RowIndex, e.Context, x.GetType().Name);

            if (x is DomainWithoutSCP ||
                x is DomainNotMappedToPartition)
                e.ThrowException = false;
            else
                e.ThrowException = false; //we don't want annoying exceptions

            // Non-empty ErrorText puts the error icon in that row's header.
            domainsGrid.Rows[e.RowIndex].ErrorText = e.Exception.GetType().Name + ": " + e.Exception.Message;


            for (int i = 0; i < domainsGrid.Rows.Count; i++)
                log.DebugFormat("row {0}/{1} ErrorText={2}", i, domainsGrid.Rows.Count, domainsGrid.Rows[i].ErrorText);
        }


        /// <summary>
        /// As designed in the designer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // CellMouseDown has already moved the current row to the right-clicked one, so this
            // reads the row under the pointer.
            DomainContextView dv = null;
            if (domainsGrid.CurrentRow != null)
            {
                dv = domainsGrid.CurrentRow.DataBoundItem as DomainContextView;
            }

            // Only the error-details item depends on the row; the configure item is always
            // offered.
            showErrorDetailsToolStripMenuItem.Visible = (dv != null && dv.Exception != null);
        }

        /// <summary>
        /// As designed in the designer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void configureGalteMexToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (domainsGrid.CurrentRow != null)
            {
                log.Debug("configureGalteMexToolStripMenuItem_Click");
                // Every bound item is a DomainContextView, since the data source only ever holds
                // that type.
                DomainContextView dv = (DomainContextView)domainsGrid.CurrentRow.DataBoundItem;
                IDomainContext dc = dv.DomainContext;
                log.Debug("  retrieved row's DomainContext");
                log.DebugFormat("  domain={0}", dc);
                log.DebugFormat("  _configSet={0}", _configSet);

                using (DomainSettings ds = new DomainSettings(_configSet, dc))
                {
                    log.Debug("   created DomainSettings dialog");
                    ds.ShowDialog(this);
                }

                // Runs on the UI thread, so the network round trip blocks the panel until it
                // returns.
                dv.Reload();

                //update bindings:
                domainContextBindingSource.ResetBindings(false);

            }
        }

        /// <summary>
        /// As designed in the designer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void showErrorDetailsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (domainsGrid.CurrentRow != null)
            {
                log.Debug("showErrorDetailsToolStripMenuItem_Click");
                DomainContextView dv = (DomainContextView)domainsGrid.CurrentRow.DataBoundItem;

                if (dv.Exception != null)
                {
                    using (var emb = new GalteMex.ExceptionMessageBox.ExceptionMessageBox(dv.Exception))
                    {
                        emb.ShowDialog(this);
                    }
                }
            }
        }

        private void domainContextBindingSource_BindingComplete(object sender, BindingCompleteEventArgs e)
        {
        }

        private void domainContextBindingSource_DataError(object sender, BindingManagerDataErrorEventArgs e)
        {
        }

        private void domainsGrid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            //this is needed because otherwise the selection doesn't follow the right mouse button clicks. Needed for the context menu to
            //show up on the correct row.

            //if right clicking ON a row
            if (e.ColumnIndex >= 0 && e.RowIndex >= 0)
            {
                domainsGrid.CurrentCell = domainsGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            }
        }

        private void lblTop_Click(object sender, EventArgs e)
        {

        }
    }
}
