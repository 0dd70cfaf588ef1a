using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml.Linq;
using Cyvaza.Core;
using Cyvaza.Core.Extensions;
using Cyvaza.Core.Math;
using Cyvaza.Core.Paths;
using Cyvaza.Core.Search;
using Cyvaza.Core.Security;
using Cyvaza.Core.Units;
using Microsoft.FSharp.Core;
using Xunit;
using CoreMoney = Cyvaza.Core.Money.Money;

namespace Cyvaza.Tests.Core
{
    public class CoreHelpersTests
    {
        public enum Shade { Red, [Description("Light green")] Green, Blue }

        private static SecureString Secure(string s)
        {
            var result = new SecureString();
            foreach (var c in s) result.AppendChar(c);
            return result;
        }

        [Fact]
        public void StringHelpers_FormatCompareConvertAndPluralize()
        {
            var us = CultureInfo.GetCultureInfo("en-US");
            Assert.Equal("a is 1", "{0} is {1}".ToFormat("a", 1));
            Assert.True("Abc".OrdinalEquals("aBC", true));
            Assert.False("Abc".OrdinalEquals("aBC"));
            Assert.Equal(new CoreMoney(1234.5m), "$1,234.50".SafeConvert<CoreMoney>(us));
            Assert.Equal(42, "42".SafeConvert<int>());
            Assert.Null("x".SafeConvert<int>());
            Assert.Equal(Shade.Green, "Light green".ToEnum<Shade>());
            Assert.Equal("people", "person".Pluralize());
            Assert.Equal("mouse", "mice".Singularize());
        }

        [Theory]
        [InlineData("apple", "APPLE", 0)]
        [InlineData("a", "b", 1)]
        [InlineData("B", "a", -1)]
        public void AlphabeticalRankingIgnoreCase_IgnoresCaseAndRanksEarlierHigher(string left, string right, int expected)
        {
            var ci = CultureInfo.InvariantCulture;
            Assert.Equal(expected, Math.Sign(left.ComputeAlphabeticalRankingIgnoreCase(ci).CompareTo(right.ComputeAlphabeticalRankingIgnoreCase(ci))));
        }

        [Fact]
        public void ExceptionAndReflectionHelpers()
        {
            var wrapped = new TargetInvocationException(new TargetInvocationException(new ArgumentException("x")));
            Assert.IsType<ArgumentException>(wrapped.RemoveWrapperExceptions());
            Assert.True(new AggregateException(new OperationCanceledException()).IsCancelException());
            Assert.Equal("i", new Exception("o", new InvalidOperationException("i")).GetNestedException<InvalidOperationException>().Message);
            Assert.True(new OutOfMemoryException().IsAlwaysFatal());

            Assert.Equal(new[] { typeof(object), typeof(Exception), typeof(SystemException), typeof(ArgumentException) },
                typeof(ArgumentException).GetTypeHierarchy(TypeHierarchyOrdering.BaseToDerived));
            Assert.Equal(typeof(int), typeof(List<int>).GetItemType());
            Assert.True(typeof(List<string>).IsSequenceOf<object>());
            Assert.True(typeof(IEnumerable<string>).IsSequenceOf<object>());
            Assert.Equal(new Version(1, 2), typeof(Version).CreateInstance(new object[] { 1, 2 }));
            Assert.Equal(new TimeSpan(1, 2, 3), typeof(TimeSpan).CreateInstance(new object[] { 1, 2, 3 }));
            Assert.Throws<InvalidCastException>(() => typeof(Version).CreateInstance<IList<string>>());
        }

        [Fact]
        public void LinqDynamicAndFSharpHelpers()
        {
            var query = new[] { 1, 2, 3 }.AsQueryable();
            var ext = LinqExtensions.GetExtensions<int>();
            Assert.Equal(6, ext.ToFuture(ext.Cacheable(query)).Sum());
            Assert.Equal(3, ext.ToFutureValue(query, q => q.Count()).Value);

            Assert.Equal(3, ((object)"abc").TryCall<int>(d => d.Length));
            Assert.Equal(0, ((object)"abc").TryCall<int>(d => d.NoSuchMember));

            Assert.Equal(5, FSharpOption<int>.Some(5).ToNullable());
            Assert.False(((FSharpOption<int>)null).ToNullable().HasValue);
            Assert.True(3.Some().IsSome());
            Assert.Null(((FSharpOption<string>)null).GetValueOrDefault());

            var settings = new System.Configuration.ConnectionStringSettings("n", "cs", "prov");
            Assert.Equal("cs", settings.ToNameValueCollection()["connectionString"]);
        }

        [Fact]
        public void NumberAndDateHelpers()
        {
            var one = 1.0.GetDescriptor();
            Assert.Equal(new object[] { 1, -52, 1L << 52, true }, new object[] { one.Sign, one.Exp, one.Significand, one.IsFinite });
            Assert.Equal(-3.0, NumberExtensions.GetDoubleFromParts(-1, 0, 3));
            Assert.Equal(1.0, NumberExtensions.GetDoubleFromParts(one.Sign, one.Exp, one.Significand));
            Assert.Equal("1.5", 1.5.ToInvariantString());
            Assert.Equal("none", ((DateTime?)null).ToStringOrDefault("yyyy", "none"));
            Assert.Equal("2020-01-02", ((DateTimeOffset?)new DateTimeOffset(2020, 1, 2, 0, 0, 0, TimeSpan.Zero)).ToStringOrDefault("yyyy-MM-dd"));
        }

        [Theory]
        [InlineData(800, "2 years 70 days")]
        [InlineData(366, "1 year 1 day")]
        [InlineData(-5, "-5 days")]
        [InlineData(-800, "-2 years -70 days")]
        public void ToYearsAndDaysString_KeepsYearsOfNegativeSpans(int days, string expected)
        {
            Assert.Equal(expected, TimeSpan.FromDays(days).ToYearsAndDaysString());
        }

        [Theory]
        [InlineData("<r b='1' a='2'><!-- c --><x>t</x></r>", "<r a='2' b='1'><x>t</x></r>", true)]
        [InlineData("<r><x/></r>", "<r><x></x></r>", true)]
        [InlineData("<r><x>a</x></r>", "<r><x>b</x></r>", false)]
        public void XmlNormalization_IgnoresAttributeOrderCommentsAndEmptyElementForm(string left, string right, bool expected)
        {
            Assert.Equal(expected, XDocument.Parse(left).DeepEqualsWithNormalization(XDocument.Parse(right), null));
        }

        [Fact]
        public void ApplicationPaths_ProgramDataAndSubdirectories()
        {
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ApplicationPaths.ProgramData.Path);
            Assert.False(string.IsNullOrEmpty(ApplicationPaths.ProgramData.Path));
            Assert.Equal(Path.GetTempPath(), ApplicationPaths.UserTemp.Path);

            var root = new AbsoluteApplicationPath(Path.Combine(Path.GetTempPath(), "core2-paths-" + Guid.NewGuid().ToString("N")));
            var sub = root.PathTo("data").Ensure();
            Assert.True(sub.Exists);
            Assert.Equal(Path.Combine(root.Path, "data"), sub.Path);
            Assert.False(sub.Create());
            Directory.Delete(root.Path, true);
        }

        [Fact]
        public void Passwords_GenerateIntoSecureStringAndCompare()
        {
            var password = Passwords.GeneratePassword(20, Passwords.CharacterClass.Digits);
            Assert.Equal(20, password.Length);
            Assert.True(password.IsReadOnly());
            var bstr = Marshal.SecureStringToBSTR(password);
            var plain = Marshal.PtrToStringBSTR(bstr);
            Marshal.ZeroFreeBSTR(bstr);
            Assert.True(plain.All(char.IsDigit));

            Assert.True(Passwords.IsMatch(password, Secure(plain)));
            Assert.False(Passwords.IsMatch(password, Secure(plain.Substring(1) + "x")));
            Assert.False(Passwords.IsMatch(password, Secure(plain + "1")));
            Assert.True(Passwords.IsMatch(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            Assert.False(Passwords.IsMatch(new[] { 'a' }, new[] { 'b' }));
            Assert.Throws<ArgumentOutOfRangeException>(() => Passwords.GeneratePassword(0));
        }

        [Fact]
        public void Units_ConvertLengthsWeightsAndDays()
        {
            var length = 254.Centimeters();
            Assert.Equal(100.0, length.TotalInches, 3);
            Assert.Equal(8, length.FeetAndInches.Item1);
            Assert.Equal(4.0, length.FeetAndInches.Item2, 3);
            Assert.Equal(Tuple.Create(2, new Centimeters(54)), length.MetersAndCentimeters);
            Assert.True(length.IsCloseTo(new Centimeters(254.1), new Centimeters(0.2)));
            Assert.Equal("2.5", 2.5m.Kilograms().ToString(null, CultureInfo.InvariantCulture));
            Assert.Null(((decimal?)null).Kilograms());
            Assert.Equal(TimeSpan.FromDays(3), 3.Days());
        }

        [Fact]
        public void SmallTypes_EnumRegistryGuidCombNamespacesFlagAndShiftRegister()
        {
            Assert.Equal("Red,Green,Blue", string.Join(",", EnumRegistry.GetValues<Shade>()));
            Assert.Equal("Light green", Shade.Green.ToDescription());
            Assert.Equal("Blue", Shade.Blue.GetName());
            Assert.Throws<InvalidOperationException>(() => EnumRegistry.GetValue<Shade>("Purple"));

            Func<byte[]> stamp = () => GuidComb.NewGuidComb().ToByteArray().Skip(10).ToArray();
            var first = stamp();
            System.Threading.Thread.Sleep(20);
            Assert.True(System.Collections.StructuralComparisons.StructuralComparer.Compare(first, stamp()) < 0);

            Assert.Equal(new Uri("http://ns.nutridata.example/2013/Core.Units.Kilograms"), Namespaces.FromType<Kilograms>());
            Assert.Throws<ArgumentOutOfRangeException>(() => Namespaces.FromType<string>());

            var flag = new ThreadSafeFlag();
            Assert.True(flag.Signal());
            Assert.False(flag.Signal());
            Assert.True(flag);

            var register = new MaximalLinearFeedbackShiftRegister(4);
            var values = Enumerable.Range(0, 15).Select(_ => register.Next()).ToList();
            Assert.Equal(15, values.Distinct().Count());
            Assert.Equal(1u, values.Last());
        }

        [Fact]
        public void Range_ContainsAndEqualsHonourInclusiveness()
        {
            var closed = new Range<int>(1, 5);
            var open = new Range<int>(1, 5, false);
            Assert.True(closed.Contains(5));
            Assert.False(open.Contains(5));
            Assert.True(open.Contains(3));
            Assert.False(closed.Equals(open));
            Assert.True(closed.Equals(new Range<int>(1, 5)));
            Assert.True(closed.Equals((object)new Range<int>(1, 5)));
            Assert.Equal(2, new HashSet<Range<int>> { closed, new Range<int>(1, 5), open }.Count);
        }
    }
}
