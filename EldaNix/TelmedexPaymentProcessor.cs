/*
 * Runs bonus-card payments inside the POS payment pipeline, with a PaymentRollbackData record in
 * the payment data context as the only state between calls. CollectData picks the guest and wallet
 * and stores the first record. OnPaymentAdded recalculates and clamps the line sum. Pay puts a
 * hold on the bonus engine and saves its transaction details. The cancel, delete and return paths
 * release or refund that hold. Each step except CollectData reads the record back through
 * RequireData or GetRollbackData, so CollectData must run first; RequireData rejects a missing or
 * incomplete record.
 */
using System;
using System.Linq;
using System.Reactive;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using EldaNix.Models;

namespace EldaNix
{
    internal sealed class TelmedexPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Serves as PaymentSystemKey and also marks other bonus lines in MaximumRedeemable.
        /// Changing it also changes which lines count toward the bonus cap.
        /// </summary>
        private const string SystemKey = "telmedex-loyal";
        private const string SystemName = "TelmedexCard бонусы";
        private readonly EldaNix _plugin;

        public TelmedexPaymentProcessor(EldaNix plugin)
        {
            _plugin = plugin ?? throw new ArgumentNullException("plugin");
        }

        public string PaymentSystemKey { get { return SystemKey; } }
        public string PaymentSystemName { get { return SystemName; } }
        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so the host can keep
        /// calling it for the whole session.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var guest = _plugin.PromptForGuest(orderId, viewManager);
            // A missing or anonymous guest is treated as the cashier backing out, not as an error.
            if (guest == null || guest.IsAnonymous) throw new PaymentActionCancelledException();
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (order == null) throw new PaymentActionFailedException("Заказ не найден.", false);
            viewManager.ChangeProgressBarMessage("TelmedexCard: проверяем баланс...");
            CalculateResponse calculation = _plugin.Calculate(order, true);
            AvailablePayment bonus = _plugin.SelectBonusPayment(calculation);
            if (bonus == null) throw new PaymentActionFailedException("У гостя нет доступных бонусов или сервис временно недоступен.", false);
            // MaximumSum starts as the wallet's MaxSum. OnPaymentAdded and Pay later overwrite it
            // with the order-aware limit.
            context.SetRollbackData(new PaymentRollbackData { OrderId = orderId, GuestFingerprint = _plugin.FingerprintGuest(guest), WalletId = bonus.WalletId, MaximumSum = bonus.MaxSum });
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var rollback = RequireData(context);
            // Rollback data is tied to one order, which stops a record from one order being
            // applied to another.
            if (rollback.OrderId != order.Id)
                throw new PaymentActionFailedException("Данные оплаты TelmedexCard относятся к другому заказу.", false);
            CalculateResponse calculation = _plugin.Calculate(order, true);
            // The wallet is looked up again by the stored id because the balance may have changed
            // since CollectData.
            AvailablePayment bonus = FindWallet(calculation, rollback.WalletId);
            if (bonus == null)
                throw new PaymentActionFailedException("Бонусный кошелёк недоступен. Удалите оплату TelmedexCard и попробуйте снова.", false);
            long requested = Money.ToKopecks(paymentItem.Sum);
            long maximum = MaximumRedeemable(order, paymentItem, bonus);
            if (maximum <= 0)
                throw new PaymentActionFailedException("В заказе нет непокрытой суммы для оплаты бонусами.", false);
            // A zero or negative requested sum is read as "use the maximum". Otherwise the request
            // is cut down to the maximum; a request of 50000 against a maximum of 30000 becomes
            // 30000.
            long allowed = requested <= 0 ? maximum : Math.Min(requested, maximum);
            rollback.MaximumSum = maximum;
            rollback.WalletId = bonus.WalletId;
            // The updated record is saved before the sum changes, so later steps see the wallet
            // and limit that this sum was checked against.
            context.SetRollbackData(rollback);
            // Sets the line to the allowed sum and bounds later edits between 0.01 and the
            // maximum.
            operations.ChangePaymentItemSum(Money.ToRoubles(allowed), 0.01m, Money.ToRoubles(maximum), paymentItem, order, operations.GetDefaultCredentials());
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        { return true; }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = RequireData(context);
            viewManager.ChangeProgressBarMessage("TelmedexCard: резервируем бонусы...");
            if (data.OrderId != order.Id)
                throw new PaymentActionFailedException("Данные оплаты TelmedexCard относятся к другому заказу.", false);
            // The cached guest is used when one exists, and a prompt is the fallback. The
            // fingerprint check then rejects any guest other than the one captured in CollectData.
            var guest = _plugin.GetGuest(order.Id) ?? _plugin.PromptForGuest(order.Id, viewManager);
            if (guest == null || !string.Equals(_plugin.FingerprintGuest(guest), data.GuestFingerprint, StringComparison.Ordinal))
                throw new PaymentActionFailedException("Гость TelmedexCard изменился после добавления оплаты. Удалите строку оплаты и добавьте её снова.", false);
            CalculateResponse calculation = _plugin.Calculate(order, true);
            AvailablePayment bonus = FindWallet(calculation, data.WalletId);
            long requested = Money.ToKopecks(sum);
            long maximum = MaximumRedeemable(order, paymentItem, bonus);
            // The balance and limit are checked again just before the hold, because other payment
            // lines or the engine state may have changed since the sum was set.
            if (bonus == null || requested <= 0 || requested > maximum)
                throw new PaymentActionFailedException("Баланс бонусов изменился. Вернитесь к оплате и добавьте TelmedexCard заново.", false);
            // The host transaction id becomes the hold's SourceRefId, so an empty id is refused
            // rather than sent.
            if (transactionId == Guid.Empty)
                throw new PaymentActionFailedException("iikoFront не передал идентификатор платёжной транзакции.", false);
            var sourceRefId = transactionId.ToString("D");
            // The engine call is async, but this interface method is synchronous, so it blocks
            // here until the hold returns.
            HoldResponse hold = _plugin.Engine.Hold(new HoldRequest {
                OrganizationId = _plugin.Config.OrganizationId,
                Guest = guest,
                WalletId = bonus.WalletId,
                Sum = requested,
                OrderSum = Money.ToKopecks(order.ResultSum),
                SourceRefId = sourceRefId
            }).GetAwaiter().GetResult();
            if (hold == null || string.IsNullOrWhiteSpace(hold.TransactionId))
                throw new PaymentActionFailedException("Не удалось зарезервировать бонусы. Используйте другой тип оплаты.", false);
            // The record is saved with the transaction id before any later step can fail. The
            // cancel and delete paths need that id to release the hold.
            data.TransactionId = hold.TransactionId;
            data.SourceRefId = sourceRefId;
            data.HeldSum = hold.HeldSum;
            data.MaximumSum = maximum;
            context.SetRollbackData(data);
            // If the hold cannot be recorded locally, it is released at once so the engine does
            // not keep an untracked reservation.
            try { _plugin.RecordHold(order.Id, hold.TransactionId, data.SourceRefId, hold.HeldSum); }
            catch (Exception ex)
            {
                _plugin.CancelHoldNow(data);
                throw new PaymentActionFailedException("Не удалось сохранить резерв TelmedexCard: " + ex.Message, false);
            }
            // A hold for a different amount than requested is released rather than kept. The
            // message differs depending on whether the release worked, because a failed release
            // leaves bonuses still reserved.
            if (hold.HeldSum != requested)
            {
                if (!_plugin.CancelHoldNow(data))
                    throw new PaymentActionFailedException("Сумма резерва не совпала с оплатой, а автоматический откат не выполнен. Повторите отмену после восстановления связи.", false);
                throw new PaymentActionFailedException("Сумма резерва не совпала с оплатой. Добавьте оплату TelmedexCard заново.", false);
            }
            context.SetInfoForReports(hold.TransactionId, "TelmedexCard");
            PluginContext.Log.Info("EldaNix: bonus hold created for order " + order.Id + ", sum=" + requested + " kopecks");
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        { CancelOrFail(context); }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Only a record that reached Pay carries a TransactionId. Deleting a line before then
            // has no hold to release.
            var data = context.GetRollbackData<PaymentRollbackData>();
            if (data != null && !string.IsNullOrWhiteSpace(data.TransactionId)) CancelOrFail(context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        { RefundOrFail(sum, context); }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        { throw new PaymentActionFailedException("Возврат TelmedexCard без исходного заказа не поддерживается.", false); }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        { return false; }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        { throw new PaymentActionFailedException("Тихая оплата TelmedexCard отключена: требуется интерактивная проверка баланса.", false); }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        { CancelOrFail(context); }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        { RefundOrFail(sum, context); }

        /// <summary>
        /// Shared by the emergency cancel and delete paths. A failed release throws, so the host
        /// does not treat the payment as undone while bonuses stay reserved.
        /// </summary>
        private void CancelOrFail(IPaymentDataContext context)
        {
            var data = context.GetRollbackData<PaymentRollbackData>();
            if (!_plugin.CancelHoldNow(data)) throw new PaymentActionFailedException("Не удалось вернуть резерв TelmedexCard. Повторите отмену после восстановления связи.", false);
        }

        private void RefundOrFail(decimal sum, IPaymentDataContext context)
        {
            var data = RequireData(context);
            // A refund needs a completed hold: a transaction id, a source reference and a positive
            // held sum.
            if (string.IsNullOrWhiteSpace(data.TransactionId) || string.IsNullOrWhiteSpace(data.SourceRefId) || data.HeldSum <= 0)
                throw new PaymentActionFailedException("В оплате TelmedexCard отсутствует подтверждённая транзакция для возврата.", false);
            // Only a full refund is accepted. The returned sum in kopecks must equal HeldSum
            // exactly.
            if (Money.ToKopecks(sum) != data.HeldSum)
                throw new PaymentActionFailedException("Частичный возврат оплаты TelmedexCard не поддерживается. Верните строку оплаты полностью.", false);
            if (!_plugin.RefundNow(data))
                throw new PaymentActionFailedException("Не удалось вернуть бонусы TelmedexCard. Возврат остановлен, повторите после восстановления связи.", false);
        }
        private static PaymentRollbackData RequireData(IPaymentDataContext context)
        {
            var data = context.GetRollbackData<PaymentRollbackData>();
            // Checks the four fields CollectData always sets. The transaction fields are not
            // checked here, because they exist only after Pay.
            if (data == null || data.OrderId == Guid.Empty || string.IsNullOrWhiteSpace(data.GuestFingerprint) || string.IsNullOrWhiteSpace(data.WalletId))
                throw new PaymentActionFailedException("Данные оплаты TelmedexCard повреждены. Удалите строку оплаты и добавьте её снова.", false);
            return data;
        }
        private static AvailablePayment FindWallet(CalculateResponse calculation, string walletId)
        {
            // A degraded engine response counts as no wallet, so no bonus sum is offered from an
            // uncertain calculation.
            if (calculation == null || calculation.Engine?.Degraded == true || calculation.AvailablePayments == null || string.IsNullOrWhiteSpace(walletId)) return null;
            // Matches only a positive BONUS entry whose wallet id equals the stored one, ignoring
            // case.
            return calculation.AvailablePayments.FirstOrDefault(x => x != null && x.MaxSum > 0 && string.Equals(x.Type, "BONUS", StringComparison.OrdinalIgnoreCase) && string.Equals(x.WalletId, walletId, StringComparison.OrdinalIgnoreCase));
        }
        private static long MaximumRedeemable(IOrder order, IPaymentItem currentPayment, AvailablePayment bonus)
        {
            if (order == null || currentPayment == null || bonus == null || bonus.MaxSum <= 0) return 0;
            // The current line is left out so that re-evaluating it does not count its own sum
            // against itself.
            var otherPayments = order.Payments.OfType<IPaymentItem>().Where(payment => payment.Id != currentPayment.Id).ToList();
            decimal others = otherPayments.Sum(payment => payment.Sum);
            long remainder = Money.ToKopecks(order.ResultSum - others);
            decimal otherBonus = otherPayments.Where(payment => payment.Type?.PaymentSystemKey == SystemKey).Sum(payment => payment.Sum);
            long cap = Money.ToKopecks(order.ResultSum) * 30 / 100 - Money.ToKopecks(otherBonus);
            // The outer Max stops the result going below zero once other lines already cover the
            // order or use up the 30% cap.
            return Math.Max(0, Math.Min(bonus.MaxSum, Math.Min(remainder, cap)));
        }

        public void Dispose() { }
    }
}
