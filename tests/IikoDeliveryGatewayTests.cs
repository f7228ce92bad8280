/*
 * Drives the delivery gateway directly against a freshly loaded FrontHost. It covers payment type
 * resolution, create and read-back, street and client lookup, and cancellation. Each fact gets a
 * new instance, so the constructor reloads host state and every fact starts from the shipped data
 * with no orders. The class joins the FrontHost collection because the host is installed in the
 * static PluginContext. Commands use prices that match the host's products, so the totals agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FrontHost;
using IxveZa.Core;
using IxveZa.Front;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Backend.Tests
{
    [Collection("FrontHost")]
    public sealed class IikoDeliveryGatewayTests
    {
        /// <summary>
        /// These are the ids of the host's cash and online payment types and of a cancel cause, all
        /// of which the shipped host data contains.
        /// </summary>
        private static readonly Guid Cash = new Guid("60000000-0000-0000-0000-000000000001");
        private static readonly Guid Online = new Guid("60000000-0000-0000-0000-000000000003");
        private static readonly Guid Cause = new Guid("c0000000-0000-0000-0000-000000000001");
        private readonly CapturingLog log = new CapturingLog();
        private readonly HostState host;

        public IikoDeliveryGatewayTests() { host = Harness.StartHost(log); }

        /// <summary>
        /// Maps the CASH and ONLINE codes to host payment types. Passing another type for ONLINE
        /// lets a fact point that code at a type that is not external.
        /// </summary>
        private static IikoDeliveryGateway Gateway(Guid? onlineType = null)
        {
            return new IikoDeliveryGateway(new Dictionary<string, Guid> { { "CASH", Cash }, { "ONLINE", onlineType ?? Online } }, null);
        }

        // Host products: Пицца 500 x2 with Сыр 50 = 1050
        private static DeliveryClaimCommand Command(string street = "Ленина", Guid? streetId = null, DeliveryClient client = null, bool pay = false)
        {
            // A paid command pays 105000 minor units, which is the 1050 host total.
            return Commands.Create(street: street, streetId: streetId, client: client, price: 500m, modifierPrice: 50m,
                payment: pay ? new DeliveryPayment("online", "ONLINE", 105000, null, null) : null);
        }

        [Fact]
        public async System.Threading.Tasks.Task Payment_codes_resolve_through_the_configured_host_types()
        {
            var command = Command(pay: true);
            // When ONLINE maps to the online host type, the payment is applied as already
            // processed externally. When it maps to the cash type, or is not mapped at all, the
            // plan is rejected with the same detail code.
            Assert.Equal(CheckoutPaymentApplication.ExternalProcessed, Gateway().ResolveCheckoutPlanAsync(command, CancellationToken.None).Result.Payments.Single().Application);
            var notExternal = await Assert.ThrowsAsync<CheckoutRejectedException>(() => Gateway(Cash).ResolveCheckoutPlanAsync(command, CancellationToken.None));
            Assert.Equal("POS_PAYMENT_TYPE_UNKNOWN", notExternal.DetailCode);
            var unknown = await Assert.ThrowsAsync<CheckoutRejectedException>(() => new IikoDeliveryGateway(new Dictionary<string, Guid>(), null).ResolveCheckoutPlanAsync(command, CancellationToken.None));
            Assert.Equal("POS_PAYMENT_TYPE_UNKNOWN", unknown.DetailCode);
        }

        [Fact]
        public async System.Threading.Tasks.Task Created_order_reads_back_with_the_command_fingerprint_and_its_status()
        {
            var gateway = Gateway();
            var command = Command(pay: true);
            // The order is created with the real fingerprint and the resolved plan, so the
            // snapshot read back must reproduce that fingerprint.
            gateway.SubmitCreateOnceAsync(command, DeliveryFingerprint.FromCommand(command), gateway.ResolveCheckoutPlanAsync(command, CancellationToken.None).Result, CancellationToken.None).Wait();

            Assert.Equal(DeliveryFingerprint.FromCommand(command), DeliveryFingerprint.FromSnapshot(gateway.TryReadAsync(command, CancellationToken.None).Result));
            Assert.Equal(PluginDeliveryStatus.New, gateway.TryReadStatus(command.OrderId));
            // An unknown order id gives no status, and a command with a fresh order id reads back
            // as null.
            Assert.Null(gateway.TryReadStatus(Guid.NewGuid()));
            Assert.Null(gateway.TryReadAsync(Command(), CancellationToken.None).Result);
            // Submitting the same order id again is refused by the host, whatever fingerprint or
            // plan is passed.
            await Assert.ThrowsAsync<Resto.Front.Api.Exceptions.ConstraintViolationException>(() => gateway.SubmitCreateOnceAsync(command, "x", null, CancellationToken.None));
        }

        [Fact]
        public async System.Threading.Tasks.Task Street_must_resolve_to_exactly_one_host_street()
        {
            var gateway = Gateway();
            // An unknown street matches nothing. A lower-case name with a trailing space matches
            // two host streets, so matching ignores case and surrounding spaces. Any count other
            // than one match is refused.
            Assert.Contains("matches: 0", (await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.SubmitCreateOnceAsync(Command("Арбат"), "h", null, CancellationToken.None))).Message);
            Assert.Contains("matches: 2", (await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.SubmitCreateOnceAsync(Command("садовая "), "h", null, CancellationToken.None))).Message);
            // Giving a street id picks one of the two, here the street in Химки.
            var byId = Command("Садовая", new Guid("a2000000-0000-0000-0000-000000000004"));
            gateway.SubmitCreateOnceAsync(byId, "h", null, CancellationToken.None).Wait();
            Assert.Equal("Химки", ((DeliveryOrder)host.Orders.Single()).Address.Street.City.Name);
        }

        [Fact]
        public void Client_is_found_by_id_then_by_phone_else_created()
        {
            var gateway = Gateway();
            var known = new Guid("b0000000-0000-0000-0000-000000000001");
            // The first client is found by id. The second is found by phone despite an unknown id.
            // The third, with a new id and a new phone, is created.
            gateway.SubmitCreateOnceAsync(Command(client: new DeliveryClient(known, "Иван", null, null, null)), "h", null, CancellationToken.None).Wait();
            gateway.SubmitCreateOnceAsync(Command(client: new DeliveryClient(Guid.NewGuid(), "Иван", "+79001234567", null, null)), "h", null, CancellationToken.None).Wait();
            var fresh = Guid.NewGuid();
            gateway.SubmitCreateOnceAsync(Command(client: new DeliveryClient(fresh, "Анна", "+79005550000", null, null)), "h", null, CancellationToken.None).Wait();

            // Both earlier orders point at the known client. The host ends with two clients, so
            // only the third submission added one.
            Assert.Equal(new[] { known, known, fresh }, host.Orders.Cast<DeliveryOrder>().Select(o => o.Client.Id));
            Assert.Equal(2, host.Data.Clients.Count);
        }

        private CancellationExecutionResult Cancel(IikoDeliveryGateway gateway, DeliveryClaimCommand command, Guid? cause)
        {
            // The claim carries the command's ids, a reason and a lease that ends one minute from
            // now.
            return gateway.ExecuteCancellation(new CancellationClaim(command.BackendOrderId, command.OrderId, command.DeliveryId, "customer", "отказ", "tok", DateTime.UtcNow.AddMinutes(1)), cause);
        }

        [Fact]
        public void Each_cancellation_outcome_and_payments_restored_after_a_failed_cancel()
        {
            var gateway = Gateway();
            var command = Command(pay: true);
            gateway.SubmitCreateOnceAsync(command, "h", gateway.ResolveCheckoutPlanAsync(command, CancellationToken.None).Result, CancellationToken.None).Wait();
            var delivery = (DeliveryOrder)host.Orders.Single();

            // A command with a fresh order id finds nothing, and a null cause is refused.
            Assert.Equal("ORDER_NOT_FOUND", Cancel(gateway, Command(), Cause).DetailCode);
            Assert.Equal("CANCEL_CAUSE_NOT_CONFIGURED", Cancel(gateway, command, null).DetailCode);
            // An unknown cause makes the cancel fail, and the gateway reports the payments as
            // restored. The external payment is still there, processed externally, for the full
            // 1050.
            var failed = Cancel(gateway, command, Guid.NewGuid());
            Assert.Equal(ExternalPaymentCancellation.CancelFailedRestored, failed.DetailCode);
            Assert.True(delivery.PaymentList.Single().IsProcessedExternally);
            Assert.Equal(1050m, delivery.PaymentList.Single().Sum);
            // While the delivery is on its way it cannot be cancelled. Once it is back at New, the
            // cancel succeeds.
            host.SetDeliveryStatus(delivery, DeliveryStatus.OnWay);
            Assert.Equal("ORDER_NOT_NEW", Cancel(gateway, command, Cause).DetailCode);
            host.SetDeliveryStatus(delivery, DeliveryStatus.New);
            Assert.Equal(CancellationResult.Cancelled, Cancel(gateway, command, Cause).Result);
            // Cancelling an order that is already cancelled still reports Cancelled, and no
            // payments remain on it.
            Assert.Equal(CancellationResult.Cancelled, Cancel(gateway, command, Cause).Result);
            Assert.Empty(delivery.PaymentList);
        }
    }
}
