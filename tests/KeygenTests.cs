/*
 * Tests the KeygenAPI client and the LicenseDetails parser. The first two tests expect the licence
 * server to refuse every request: validation gives an invalid result with no ID, and licence
 * changes throw HttpRequestException with status 403. The other two build LicenseDetails from a
 * full licence document and from partial ones.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using KeygenAPI;
using Xunit;

namespace Tests
{
    public class KeygenTests
    {
        [Fact]
        public async Task ValidateLicense_RefusedByServer_IsNotValid()
        {
            // Each key is expected to be refused on its own, so no result is carried over from one
            // call to the next.
            foreach (var key in new[] { "KEY-ONE", "KEY-TWO" })
            {
                var details = await new Keygen().ValidateLicense(key);

                Assert.False(details.Valid);
                Assert.Null(details.ID);
            }
        }

        [Fact]
        public void LicenseChanges_RefusedByServer_Throw()
        {
            var packs = new List<string> { "a" };

            // The same list is passed as pending and completed; it makes no difference, because
            // the request is expected to be refused.
            var replaced = Assert.Throws<HttpRequestException>(() => Keygen.ReplaceLicenseMetadata("lic-1", packs, packs));
            var incremented = Assert.Throws<HttpRequestException>(() => Keygen.IncrementLicenseUses("lic-1"));
            Assert.Equal(HttpStatusCode.Forbidden, replaced.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, incremented.StatusCode);
        }

        [Fact]
        public void LicenseDetails_ReadsLicenseDocument()
        {
            // The pending value "a, b,a" is expected to come back as a and b: split on commas,
            // trimmed, and with the repeated a dropped.
            var json = @"{""meta"":{""valid"":true},""data"":{""id"":""lic-1"",
                ""attributes"":{""name"":""Site"",""uses"":2,""maxUses"":5,""suspended"":true,""status"":""ACTIVE"",
                    ""expiry"":""2030-01-02T00:00:00Z"",
                    ""metadata"":{""activations"":{""pending"":""a, b,a"",""completed"":""c""}}},
                ""relationships"":{""product"":{""data"":{""id"":""b814f6a9-6944-4dd8-b848-f25545f3f037""}},
                    ""policy"":{""data"":{""id"":""pol-1""}}}}}";

            var details = new LicenseDetails(json);

            Assert.Equal("lic-1", details.ID);
            Assert.True(details.Valid);
            Assert.Equal("Site", details.Title);
            Assert.Equal(2, details.Uses);
            Assert.Equal(5, details.MaxUses);
            Assert.True(details.Suspended);
            Assert.Equal("ACTIVE", details.Status);
            Assert.Equal("pol-1", details.Policy);
            Assert.Equal(2030, details.Expiry.Year);
            Assert.Equal(new[] { "a", "b" }, details.Pending);
            Assert.Equal(new[] { "c" }, details.Completed);
            // The product ID in this document is expected to map to the name "FS-II Wireless".
            Assert.Equal("FS-II Wireless", details.Product);
        }

        [Fact]
        public void LicenseDetails_MissingParts_KeepDefaults()
        {
            // With data null, Valid stays false even though meta says true, and the numbers and
            // names keep their defaults.
            var empty = new LicenseDetails(@"{""meta"":{""valid"":true},""data"":null}");
            Assert.Null(empty.ID);
            Assert.False(empty.Valid);
            Assert.Equal(0, empty.MaxUses);
            Assert.Equal("Unknown Product", empty.Product);

            // Metadata without activations gives empty Pending and Completed lists, and an unknown
            // product ID gives "Unknown Product".
            var noActivations = new LicenseDetails(@"{""meta"":{""valid"":true},""data"":{""id"":""lic-2"",
                ""attributes"":{""metadata"":{""other"":""x""}},
                ""relationships"":{""product"":{""data"":{""id"":""p""}},""policy"":{""data"":{""id"":""q""}}}}}");
            Assert.Equal("lic-2", noActivations.ID);
            Assert.Empty(noActivations.Pending);
            Assert.Empty(noActivations.Completed);
            Assert.Equal("Unknown Product", noActivations.Product);
        }
    }
}
