/*
 * Checks MinMaxModel's clamping to Min and Max, and which PropertyChanged and ValueChanged calls
 * it makes, driving it through FieldValue and ViewText.
 */
using System.Collections.Generic;
using ValreNia;
using Xunit;

namespace RALLENIA.Tests
{
    /// <summary>
    /// The client's MinMaxModel, compiled in by link, behind the window's + and - fields.
    /// </summary>
    public class MinMaxModelTests
    {
        [Fact]
        public void ClampsAndAnnouncesOnlyChanges()
        {
            var model = new MinMaxModel { Min = 10, Max = 100 };
            var announced = new List<string>();
            int valueChanges = 0;
            model.PropertyChanged += (sender, e) => announced.Add(e.PropertyName);
            model.ValueChanged = () => valueChanges++;

            // The counts checked below cover all three steps: 250 is clamped to 100, 300 to 100
            // and 5 to 10.
            model.FieldValue = 250;
            Assert.Equal(100, model.FieldValue);
            model.ViewText = "300";
            model.ViewText = "5";
            Assert.Equal("10", model.ViewText);
            Assert.Equal(new[] { "ViewText", "ViewText" }, announced);
            Assert.Equal(2, valueChanges);

            // Text that is not a number leaves FieldValue at 10 and calls no ValueChanged.
            model.ViewText = "4a";
            Assert.Equal(10, model.FieldValue);
            Assert.Equal(2, valueChanges);
        }
    }
}
