using System;
using System.ComponentModel;
using Xunit;

namespace FilmQa.Tests
{
    public class LicenceTests
    {
        // Without a licence grant, every use of Basics.Unit ends in the provider's refusal.
        [Fact]
        public void UnitRefusesWithoutLicence()
        {
            var ex = Assert.Throws<TypeInitializationException>(() => Basics.Unit.Length);
            Assert.IsType<LicenseException>(ex.InnerException);
        }
    }
}
