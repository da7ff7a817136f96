/*
 * Tests FifoLayerBook costing. An issue draws from the oldest layers first, an issue beyond stock
 * is costed at the given shortfall cost and settled by the next Add, and an issue that names a
 * layer key draws from that layer first.
 */
using FiscalApp.Lib.Helpers;
using Xunit;

namespace FiscalApp.Tests.Costing
{
    public class FifoLayerBookTests
    {
        [Fact]
        public void Issue_consumes_the_oldest_layers_first()
        {
            var book = FifoLayerBook.Opening(10m, 100m);   // 10 @ 10
            book.Add(10m, 12m);                             // 10 @ 12

            // Issuing 15 takes all 10 at 10 and 5 from the layer at 12, so the value is 160. The
            // shortfall cost of 99 goes unused because stock covers the issue.
            var value = book.Issue(15m, 99m);

            Assert.Equal(10m * 10m + 5m * 12m, value);
            Assert.Equal(5m, book.LayerQty);
            Assert.Equal(12m, book.RemainingLayers[0].Cost);
        }

        [Fact]
        public void Oversell_is_costed_at_the_shortfall_cost_and_repaid_by_the_next_receipt()
        {
            var book = FifoLayerBook.Opening(2m, 20m);      // 2 @ 10

            var value = book.Issue(5m, 11m);                // 2 @ 10 + 3 short @ 11
            Assert.Equal(20m + 33m, value);
            Assert.Equal(3m, book.ShortQty);

            book.Add(4m, 15m);                              // repays 3, leaves 1 @ 15
            Assert.Equal(0m, book.ShortQty);
            Assert.Equal(1m, book.LayerQty);
        }

        [Fact]
        public void A_return_closes_against_its_own_receipt_layer_first()
        {
            var book = new FifoLayerBook();
            book.Add(5m, 10m, FifoLayerBook.LayerKey("PB", 1, 11));
            book.Add(5m, 20m, FifoLayerBook.LayerKey("PB", 2, 21));

            // The keyed issue takes 2 from the second layer at 20, so the value is 40 rather than
            // the 20 the oldest layer would give. That leaves 8 in stock.
            var value = book.Issue(2m, 0m, FifoLayerBook.LayerKey("PB", 2, 21));

            Assert.Equal(40m, value);
            Assert.Equal(8m, book.LayerQty);
        }
    }
}
