/*
 * Keeps at most one reserved cashier user for fiscal cheque printing, together with a licensing
 * slot acquired for that user under a fixed module id. TryReserveCashier acts only when no cashier
 * is held. It finds the cafe session open on the host terminal's cash register and reserves that
 * session's responsible manager. HandleCashierShiftClosing uses popups to offer other logged-in
 * users with cash rights as a replacement, then moves the slot to the one chosen. ReleaseCashier
 * disposes the slot and clears the cashier. All three paths share the slot and cashier fields of
 * this single registered instance.
 */
namespace WaiterServer.Application.FiscalCheque.Cashier
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Extensions.Logging;
    using Brarovo.Front.Api;
    using Brarovo.Front.Api.Data.Device;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.UI;
    using WaiterServer.Infrastructure.Logging;
    using Waiter.Shared.Resources;

    /// <summary>
    /// Производить печать фискального чека от имени одного кассира.
    /// </summary>
    public interface ICashierService
    {
        Guid? CurrentCashierId { get; }
        void TryReserveCashier();
        void HandleCashierShiftClosing();
        void ReleaseCashier();
    }

    [Singleton(typeof(ICashierService))]
    public partial class V8CashierService : ICashierService
    {
        /// <summary>
        /// Module id passed to AcquireSlot both on reservation and on transfer.
        /// </summary>
        private const int WaiterAppModuleId = 19043118;

        private ILicensingService _frontLicensingService;
        private readonly ILogger<V8CashierService> _logger;
        /// <summary>
        /// Handle returned by AcquireSlot; disposing it gives the slot back, and ReleaseCashier
        /// sets it to null.
        /// </summary>
        private IDisposable _slot;

        public V8CashierService(IOperationService operationService,
            ILicensingService frontLicensingService)
        {
            _operationService = operationService;
            _logger = LogHost.GetLogger<V8CashierService>();
            _frontLicensingService = frontLicensingService;
        }

        /// <summary>
        /// Null until a reservation succeeds and again after ReleaseCashier.
        /// </summary>
        public Guid? CurrentCashierId => _cashier?.Id;

        /// <summary>
        /// Получить право печати фискального чека.
        /// </summary>
        public void TryReserveCashier()
        {
            // Every exception, including a missing cash register or a licensing failure, is only
            // logged here, so callers must check CurrentCashierId afterwards.
            try
            {
                EnsureCashierNotReservedYet(() =>
                {
                    EnsureCafeSessionOpened(ReserveCashier);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reserve cashier");
            }
        }

        private void EnsureCashierNotReservedYet(Action onNotReserved)
        {
            // An already reserved cashier is kept, so repeated calls do not acquire a second slot.
            if (_cashier != null)
            {
                return;
            }

            onNotReserved.Invoke();
        }

        private void EnsureCafeSessionOpened(Action<ICafeSession> onOpened)
        {
            var cafeSession = GetCurrentCafeSession();
            if (cafeSession == null)
            {
                _logger.LogWarning("No opened cafe sessions. Cashier will not be reserved");
                return;
            }

            onOpened(cafeSession);
        }

        private ICafeSession GetCurrentCafeSession()
        {
            // The first point of sale that has a cash register is used; with none, the method
            // throws and TryReserveCashier logs it.
            var cashRegister = _operationService.GetHostTerminalPointsOfSale()
                                               .FirstOrDefault(x => x.CashRegister != null)?
                                               .CashRegister;
            if (cashRegister == null)
            {
                throw new InvalidOperationException("Cash register not found");
            }

            // A null session is handled by EnsureCafeSessionOpened as "no opened cafe sessions".
            return _operationService.TryGetCafeSessionByCashRegister(cashRegister);
        }

        private void ReserveCashier(ICafeSession cafeSession)
        {
            // The slot is acquired before the cashier is recorded, so if AcquireSlot throws, no
            // cashier is set and the next call tries again.
            _slot = _frontLicensingService.AcquireSlot(WaiterAppModuleId, cafeSession.ResponsibleManager.Id);
            _cashier = cafeSession.ResponsibleManager;

            _logger.LogInformation("{UserName} ({UserId}) was reserved as cashier", _cashier.Name, _cashier.Id);
        }

        public void HandleCashierShiftClosing()
        {
            try
            {
                var candidates = GetCandidates();
                // With no candidates, the user only gets an informational popup and the current
                // cashier stays in place.
                if (candidates.Count == 0)
                {
                    _operationService.TryExecuteUiOperation(viewManager =>
                    {
                        viewManager.ShowOkPopup(
                            Translate.importantly,
                            Translate.FiscalReceiptPrintingIsUnavailable + "\n" + Translate.SelectShiftManagerWhenClosingYourShift
                        );
                    });
                }
                else
                {
                    ShowUserSelectionDialog(candidates);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to handle cashier logout");
            }
        }

        private List<IUser> GetCandidates()
        {
            return _operationService.GetUsers(includeEmployees: false)
                .Where(u => u.IsSessionOpen && u.Id != CurrentCashierId && HasCashierRights(u))
                .ToList();
        }

        private bool HasCashierRights(IUser user)
        {
            // F_CASH is mandatory. F_FISC_BP is checked only when the permission exists, and an
            // ArgumentException counts as not required.
            if (!_operationService.CheckPermission(user, "F_CASH"))
            {
                return false;
            }

            try
            {
                return _operationService.CheckPermission(user, "F_FISC_BP");
            }
            catch (ArgumentException)
            {
                // No such permission, but that is okay since we do
                // not require this permission.
                return true;
            }
        }

        private void ShowUserSelectionDialog(List<IUser> candidates)
        {
            _operationService.TryExecuteUiOperation(viewManager =>
            {
                // The names are built from candidates in the same order, so the chooser's index
                // maps straight back into the list.
                var candidateNames = candidates.Select(x => x.Name).ToList();

                if (!viewManager.ShowOkCancelPopup(
                    Translate.importantly,
                    Translate.FiscalReceiptPrintingIsUnavailable +"\n"+ Translate.SelectShiftManagerToReplaceYou,
                    Translate.SelectInfinitive))
                {
                    _logger.LogInformation("User skipped cashier selection");
                    return;
                }

                var result = viewManager.ShowChooserPopup(
                    Translate.SelectShiftManager,
                    candidateNames);

                // A result of -1 means the chooser was dismissed, and the cashier is left
                // unchanged.
                if (result == -1)
                {
                    _logger.LogInformation("User did not select a shift manager");
                    return;
                }

                var manager = candidates[result];

                TransferCashShift(manager);

                _logger.LogInformation("Manager transferred cash shift to {UserName} ({UserId})", manager.Name, manager.Id);
            });
        }

        private void TransferCashShift(IUser cashier)
        {
            try
            {
                // The old slot is given back before a slot is acquired for the new user.
                _slot?.Dispose();

                _slot = _frontLicensingService.AcquireSlot(WaiterAppModuleId, cashier.Id);
                _cashier = cashier;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reserve cashier");
            }
        }

        public void ReleaseCashier()
        {
            // Null-conditional dispose lets this run even when nothing is reserved.
            _slot?.Dispose();
            _slot = null;
            _cashier = null;
        }
    }
}
