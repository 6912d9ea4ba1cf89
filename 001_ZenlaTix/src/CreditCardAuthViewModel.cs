using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZenlaTix
{
    /// <summary>
    /// Credit Card reference view model. This is intended for use in other views
    /// Allows the input / processing of credit cards to occur outside of screens
    /// that include credit card payment support
    /// </summary>
    public class CreditCardAuthViewModel : BaseViewModel
    {
        /// <summary>
        /// List of static LOV sources for credit card use
        /// </summary>
        ListSources _listSources = new ListSources();

        /// <summary>
        /// gets/sets the database integration for this ido
        /// </summary>
        public REST.DatabaseIntegration<CCITrans> db { get; set; }
        /// <summary>
        /// Creates the authorization view model for a service order
        /// </summary>
        /// <param name="orderData"></param>
        public CreditCardAuthViewModel(FSSROs orderData)
        {
            // The order is kept so NewRecord can read the service order's SroNum, CustNum and
            // CustSeq when it runs in the background task below.
            OrderData = orderData; // save for later

            // set up the lookups
            CustomerCards = new ObservableCollection<LookupViewModel>();

            // This handle stays open for the life of the view model, and ProcessCommand uses it
            // both to delete pending records and to save new ones.
            db = new ZenlaTix.REST.DatabaseIntegration<CCITrans>(true);

            // load the card systems and the pending record in the background
            Task doTask = new Task(async () =>
            {
                // This runs on a started Task with an async lambda, so the constructor returns
                // before either value is set. CardSystems and CurrentAuth stay null until this
                // finishes, and any exception inside it is not seen by the caller.
                CardSystems = await _listSources.GetCardSystemListSource();
                // CurrentAuth is assigned through its setter, so the change handlers get hooked up
                // and the default card system lookup can start for the new pending record.
                CurrentAuth = await NewRecord();
            });

            // and start it
            doTask.Start();

            // PostProcess runs whenever any CCITrans is sent with "CardProcessed". The sender
            // replaces CurrentAuth and sets Processed.
            MessagingCenter.Subscribe<CCITrans>(this, "CardProcessed", (sender) =>
            {
                PostProcess(sender);
            });

            // Setting CurrentAuth to null also removes the CardSystemId and CardNum handlers from
            // the abandoned record.
            BackCommand = new Command<CCITrans>((nothing) =>
            {
                // if the user is backing out of the form without process any card, throw 
                // away the pending transaction
                CurrentAuth = null;
            });

            // The steps run in a fixed order. Pending rows are cleared first, then the current
            // record is saved, and only then is the card handed to the gateway. This way the
            // gateway always starts from exactly one pending record.
            ProcessCommand = new Command<CCITrans>(async (nothing) =>
              {
                  // Any failure in the delete, save or gateway call is caught, logged and shown
                  // to the user as a message.
                  try
                  {
                      // if the screen isn't filled out, then just leave
                      if (CurrentAuth == null)
                          return;

                      // make sure a caerd system is selected
                      if (CurrentAuth.CardSystemId == null)
                          return;

                      // remove out any pending authorizations
                      await db.DeleteAllRecordsAsync(new Dictionary<string, string> { { "IsPending", "1" } });

                      // save to client and post up the record that the process will seed
                      await db.SaveAsync(CurrentAuth);

                      // The CardSystem code ("C", "B" or "E") is copied from CCISystems in
                      // CurrentAuth_CardSystemIdChanged. A record whose system ID was set but
                      // whose lookup has not finished still holds the old code.
                      if (CurrentAuth.CardSystem == "C")
                          DependencyService.Get<Interfaces.ICreditCard>().ProcessCenPOS(CurrentAuth);
                      else if (CurrentAuth.CardSystem == "B")
                          DependencyService.Get<Interfaces.ICreditCard>().ProcessBridgePay(CurrentAuth);
                      else if (CurrentAuth.CardSystem == "E")
                          DependencyService.Get<Interfaces.ICreditCard>().ProcessExternal(CurrentAuth);
                      else 
                      { 
                          // By this point the record has already been saved as pending. It stays
                          // that way until the next process run deletes it.
                          Shared.DoToast("Unsupported");
                          return;
                      }
                  }
                  catch (Exception e)
                  {
                      Shared.WriteToLog(true, "CreditCardAuthViewModel ProcessCommand", e.Message);
                      Shared.DoToast(e.Message);
                  }
              });
        }

        /// <summary>
        /// The custom command that will process the invoice
        /// </summary>
        public ICommand ProcessCommand { get; protected set; }

        /// <summary>
        /// The custom command that will send back int previous pager
        /// </summary>
        public ICommand BackCommand { get; protected set; }
        /// <summary>
        /// Reference to the selected authorization to process
        /// </summary>
        CCITrans _currentAuth;
        /// <summary>
        /// The setter moves both change handlers from the old record to the new one. Without this,
        /// the old record would keep updating fields on this view model.
        /// </summary>
        public CCITrans CurrentAuth 
        { 
            get { return _currentAuth; } 
            set
            {
                // remove any card system references
                if (_currentAuth != null)
                {
                    // This goes through the property getter, which still returns the old
                    // _currentAuth because the field has not been replaced yet.
                    CurrentAuth.CardSystemIdChanged -= CurrentAuth_CardSystemIdChanged;
                    CurrentAuth.CardNumChanged -= CurrentAuth_CardNumChanged;
                }

                // save the new one
                _currentAuth = value;

                // add the card system reference to the new auth
                if (_currentAuth != null)
                {
                    CurrentAuth.CardSystemIdChanged += CurrentAuth_CardSystemIdChanged;
                    CurrentAuth.CardNumChanged += CurrentAuth_CardNumChanged;

                    // if we have new auth, ten try setting the default card system
                    if (_currentAuth.IsPending && _currentAuth.CustCurrCode != null && _currentAuth.CardSystemId == null)
                    {
                        // The default card system is loaded only for a pending record that has a
                        // currency but no chosen system. Setting CardSystemId here fires
                        // CurrentAuth_CardSystemIdChanged, which then fills in the gateway
                        // credentials.
                        CCITrans auth = _currentAuth;
                        Task LoadDefaultTask = new Task(async () =>
                        {
                            // Only the first matching record is used. "E" systems are never picked
                            // as a default, and "B" is picked only when running on Android.
                            using (REST.DatabaseIntegration<CCISystems> stms = new REST.DatabaseIntegration<CCISystems>(true))
                            {
                                stms.AllRecords = await stms.GetRecordsAsync(new Dictionary<string, string> { { "CurrCode", Shared.ValueQuoted(auth.CustCurrCode) },
                                                                                                                    { "DefaultForCurrCode", "1" }});
                                // only take the default card system for the currency if it is supported on this platform

                                if (stms.AllRecords.Count > 0)
                                {
                                    // cenpos
                                    if (stms.AllRecords[0].CardSystem == "C")
                                        auth.CardSystemId = stms.AllRecords[0].CardSystemId;
                                    // bridgepay only on android
                                    else if (stms.AllRecords[0].CardSystem == "B" && Device.RuntimePlatform == Device.Android)
                                        auth.CardSystemId = stms.AllRecords[0].CardSystemId;
                                }
                            }
                        });
                        // start it
                        LoadDefaultTask.Start();
                    }
                }


                // The change is announced even when the same record is assigned again, so bindings
                // refresh after PostProcess.
                RaisePropertyChanged("CurrentAuth");
            }
        }

        /// <summary>
        /// Pass phrase to know if a sale / auth control should be shown
        /// Gets reset when you navigate away from the form using this view model
        /// </summary>
        bool _processed;
        /// <summary>
        /// This is set true only by PostProcess, when a "CardProcessed" message arrives.
        /// </summary>
        public bool Processed
        {
            get { return _processed; }
            set
            {
                _processed = value;
                RaisePropertyChanged("Processed");
            }
        }

        string _cardSystem;
        public string CardSystem
        {
            get { return _cardSystem; }
            set
            {
                _cardSystem = value;
                RaisePropertyChanged("CardSystem");
            }
        }

        /// <summary>
        /// gets/sets the service order the authorization is for
        /// </summary>
        FSSROs _orderData;
        public FSSROs OrderData
        {
            get { return _orderData; }
            set
            {
                _orderData = value;
                RaisePropertyChanged("OrderData");
            }
        }

        /// <summary>
        /// observable for the card systems list files for all systems
        /// </summary>
        ObservableCollection<LookupViewModel> _cardSystems;
        public ObservableCollection<LookupViewModel> CardSystems
        {
            get { return _cardSystems; }
            set
            {
                _cardSystems = value;
                RaisePropertyChanged("CardSystems");
            }
        }

        /// <summary>
        /// observable for the list of loaded customer cards for the selected card system
        /// </summary>
        ObservableCollection<LookupViewModel> _customerCards;
        public ObservableCollection<LookupViewModel> CustomerCards
        {
            get { return _customerCards; }
            set
            {
                _customerCards = value;
                RaisePropertyChanged("CustomerCards");
            }
        }

        // create a new pending record
        private async Task<CCITrans> NewRecord()
        {
            try
            {
                // instance of the record to start with and the work orders
                CCITrans rec = new CCITrans();

                // If no CCIParms row exists, this empty instance is used, and its AuthType and
                // AuthAmount decide the amount below.
                CCIParms prm = new CCIParms();
                string CustCurrCode = "";

                // get the work orders to look up totals
                WorkOrderViewModel woView = new WorkOrderViewModel(new Dictionary<string, string>() { { "SroNum", Shared.ValueQuoted(OrderData.SroNum) } },
                                                                   "S", OrderData.SroNum);
                // The work orders must be loaded before the amount is computed, because a
                // percentage authorization depends on GrandTotal.
                await woView.refresh();

                // Get the credit auth parameters first
                using (REST.DatabaseIntegration<CCIParms> prms = new REST.DatabaseIntegration<CCIParms>(true))
                {
                    // Only the first parameter row is used, if there is one.
                    prms.AllRecords = await prms.GetRecordsAsync(null, "", 0, "");
                    if (prms.AllRecords.Count > 0)
                        prm = prms.AllRecords[0];
                }

                // we need to know alittle about the customer
                using (REST.DatabaseIntegration<SLCustomers> custs = new REST.DatabaseIntegration<SLCustomers>(true))
                {
                    // If no customer is found, CustCurrCode stays as the empty string. The
                    // default-system lookup in the CurrentAuth setter then runs with an empty
                    // currency, because that check only tests for null.
                    custs.AllRecords = await custs.GetRecordsAsync(new Dictionary<string, string> { {"CustNum", Shared.ValueQuoted(OrderData.CustNum) },
                                                                                                    {"CustSeq", OrderData.CustSeq.ToString() } }, "", 0, "");
                    if (custs.AllRecords.Count > 0)
                        CustCurrCode = custs.AllRecords[0].CurrCode;
                }

                // throw a msg if this is not a customer for this order
                if (string.IsNullOrEmpty(OrderData.CustNum) || !OrderData.CustSeq.HasValue)
                {
                    // This check runs after the customer query, so a missing CustNum or CustSeq
                    // still costs the lookups above. A null return leaves CurrentAuth unset, and
                    // ProcessCommand then does nothing.
                    Shared.DoToast("");
                    return null;
                }
                // populate what is known from the core
                rec.CustNum = OrderData.CustNum;
                // .Value is safe here because the HasValue check just above guarantees CustSeq has
                // a value.
                rec.CustSeq = OrderData.CustSeq.Value;
                rec.CustCurrCode = CustCurrCode;
                rec.CreatedBy = Shared.LocalSettings.gUserName;
                rec.ShipToName = OrderData.ShpToName;
                rec.Address = OrderData.ShpToAddr1;
                rec.Zip = OrderData.ShpToZip;
                // use the work orders dtermine the total amount
                if (prm.AuthType == "A")
                    rec.DomAmt = prm.AuthAmount;
                else if (woView.GrandTotal.HasValue)
                    rec.DomAmt = decimal.Round((prm.AuthAmount*.01M * woView.GrandTotal.Value), 2);
                else
                    rec.DomAmt = 1;
                // "S" ties the transaction to the service order through RefNum.
                rec.RefType = "S";
                rec.RefNum = OrderData.SroNum;
                // get today's date to set the transaction
                rec.TransDate = await DependencyService.Get<IIntent>().GetTime();
                // "A" is the authorization transaction type. The exchange rate is fixed at 1, so
                // the foreign amount and the total both equal the domestic amount.
                rec.TransType = "A";
                rec.ExchRate = 1;
                rec.ForAmt = rec.DomAmt;
                rec.TotalAmt = rec.DomAmt;

                // prepare for the outbound post
                rec.RowPointer = Guid.NewGuid().ToString();
                // The record is marked pending and removed after upload. ProcessCommand deletes
                // all pending rows before saving this one.
                rec.RemovePostUpload = true;
                rec.IsPending = true;

                // For AuthType "A", AuthAmount is a flat amount. Otherwise it is a percentage of
                // the grand total, rounded to cents: for example 10 and a total of 250.00 give
                // 25.00. When there is no total, the amount is 1.
                return rec;
            }
            catch(Exception e)
            {
                // this exception is strictly non-NLS
                Shared.WriteToLog(true, "CreditCardAuthViewModel NewRecord", e.Message);
                // The error is only logged. The caller gets a null record and the screen shows no
                // message.
                return null;
            }
        }

        // when the card gateway is changed, update some related fields
        public async void CurrentAuth_CardSystemIdChanged(object sender, EventArgs e)
        {
            // This handler is async void, so exceptions from the lookup below are not observed by
            // whoever changed the field.
            if (CurrentAuth == null)
                return;
            if (CurrentAuth.CardSystemId == null)
                return;

            // update the user id and password and such to the selected system
            using (REST.DatabaseIntegration<CCISystems> sys = new REST.DatabaseIntegration<CCISystems>(true))
            {
                // The system ID is quoted, which means the filter values are used as literal query
                // text.
                sys.AllRecords = await sys.GetRecordsAsync(new Dictionary<string, string> { { "CardSystemId", Shared.ValueQuoted(CurrentAuth.CardSystemId) } });
                if (CurrentAuth == null)
                    return;
                // shouldn't ever be more than one
                if (sys.AllRecords.Count>0)
                {
                    // A CardSystemId with no customer sequence clears the credentials, because
                    // customer cards cannot be listed without CustSeq.
                    if (OrderData.CustSeq.HasValue)
                    {
                        // The gateway credentials and currency are copied from the chosen system
                        // onto the transaction. ProcessCommand later chooses the gateway from
                        // CardSystem.
                        CurrentAuth.CardSystem = sys.AllRecords[0].CardSystem;
                        CurrentAuth.UserId = sys.AllRecords[0].GatewayUserId;
                        CurrentAuth.Password = sys.AllRecords[0].GatewayPassword;
                        CurrentAuth.MerchantId = sys.AllRecords[0].GatewayVendId;
                        CurrentAuth.CardSystemCurrCode = sys.AllRecords[0].CurrCode;

                        // load the customer cards
                        if (OrderData.CustSeq.HasValue)
                            CustomerCards = await _listSources.GetCustomerCardsListSource(CurrentAuth.CardSystemId, OrderData.CustNum, OrderData.CustSeq.Value);
                        else
                            CustomerCards.Clear();
                    }
                    else
                    {
                        // The credentials are cleared so a previously selected system's values are
                        // not sent to the new one. CardSystem itself is left unchanged.
                        CustomerCards.Clear();
                        CurrentAuth.CardSystemCurrCode = null;
                        CurrentAuth.UserId = null;
                        CurrentAuth.Password = null;
                        CurrentAuth.MerchantId = null;
                    }
                }
                else
                {
                    // If the system ID is unknown, the previous gateway's credentials are removed.
                    CustomerCards.Clear();
                    CurrentAuth.CardSystemCurrCode = null;
                    CurrentAuth.UserId = null;
                    CurrentAuth.Password = null;
                    CurrentAuth.MerchantId = null;
                }
            }
        }

        // when the card change, update some related fields
        public async void CurrentAuth_CardNumChanged(object sender, EventArgs e)
        {
            if (CurrentAuth == null)
                return;
            if (CurrentAuth.CardNum == null)
                return;

            // load the selected card information
            Dictionary<string, string> Filter = new Dictionary<string, string>
            {
                { "CardSystemId", Shared.ValueQuoted(CurrentAuth.CardSystemId) },
                { "CardNum", Shared.ValueQuoted(CurrentAuth.CardNum) },
                { "CustNum", Shared.ValueQuoted(CurrentAuth.CustNum) },
                { "CustSeq", Shared.ValueQuoted(CurrentAuth.CustSeq.ToString()) }
            };

            // The card must match the system, the customer and the sequence, so a card number can
            // only pull a stored token belonging to this customer.
            using (REST.DatabaseIntegration<CCICards> card = new REST.DatabaseIntegration<CCICards>(Filter, true))
            {
                card.AllRecords = await card.GetRecordsAsync(Filter);
                // shouldn't ever be more than one
                if (card.AllRecords.Count > 0)
                {
                    // Only the first match is used. The stored token and expiry come from the
                    // saved card.
                    CurrentAuth.GatewayStoredToken = card.AllRecords[0].GatewayStoredToken;
                    CurrentAuth.ExpDate = card.AllRecords[0].ExpDate;
                }
                else
                {
                    // Clearing the token and expiry keeps a previous card's token from being sent
                    // with a new, unmatched number.
                    CurrentAuth.GatewayStoredToken = null;
                    CurrentAuth.ExpDate = null;
                }
            }
        }

        // delegate fires from page when page is leaving
        public void PostProcess(CCITrans sender)
        {
            // Processed is set before CurrentAuth is replaced, so bindings that react to the new
            // record already see Processed as true.
            Processed = true;
            CurrentAuth = sender;            
        }

        #region "BaseViewModel Overrides"
        // run the Get API action to refresh the data on this page            
        public override async Task<bool> refresh(bool HasUI = true)
        {
            // always succeed
            return await Task.FromResult(true);
        }
        /// <summary>
        /// There are no keys to remap or UI to update here. The screen's state lives only in
        /// CurrentAuth.
        /// </summary>
        public override void RemapKeys(string sender, LOCAL_RemapFields rfield) { }
        public override void UIUpdate(){}
        #endregion // "BaseViewModel Overrides"
    }
}
