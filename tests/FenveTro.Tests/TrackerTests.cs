/*
 * Checks that the tracker screens show seeded Store values and that entries typed on the device
 * are written back to the same user's Store record. Reads use the dump; writes use the newest
 * measurement of each type id.
 */
using System.Linq;
using Xunit;

namespace FenveTro.Tests
{
    public class TrackerTests : AppTest
    {
        [Fact]
        public void ScorecardAndWorkoutLogsComeFromTheStore()
        {
            using var device = TrackerDevice();
            var scorecard = device.Screen();
            Assert.StartsWith("activity: ScoreCardView", scorecard);
            // Both values come from the user's seeded scorecard data in Store.
            Assert.Contains("#txtReward \"225\"", scorecard);
            Assert.Contains("#txtInTimePercentSuffix \"ST\"", scorecard);

            device.Send("tap btnStats", "item workoutList 1");
            var stats = device.Screen();
            Assert.StartsWith("activity: StatsView", stats);
            // Choosing the second row of the workout list opens that session's stats, with its
            // date in the header.
            Assert.Contains("#txtHeader \"MORNING STRETCH - 01/10/2024\"", stats);
            Assert.Contains("#txtCal \"210\"", stats);
            Assert.Contains("#txtHr \"128 bpm\"", stats);
        }

        [Fact]
        public void WeighInBodyMeasureAndBloodPressureAreStoredAndReadBack()
        {
            using var device = TrackerDevice();
            device.Send("tap btnMeasurement");
            var weight = device.Screen();
            Assert.StartsWith("activity: MeasurementsView", weight);
            Assert.Contains("#txtStartWeight \"145\"", weight);
            Assert.Contains("#txtCurWeight \"140\"", weight);

            device.Send("tap btnWeightIn", "type etCurWeight 138.5\\n");
            Assert.Contains("#txtCurWeight \"138.5\"", device.Screen());
            var anna = Store.FindByEmail("anna@example.com");
            // Last picks the newest measurement of that type, so seeded entries of the same type
            // don't affect the check.
            Assert.Equal(138.5, anna.Measurements.Last(m => m.MeasurementTypeId == 31).Value);

            // A body part with no measure yet is the one shown and saved.
            device.Send("item listViewMenuList 1", "tap btnWaist");
            Assert.Contains("#tvMeasure \"WAIST MEASUREMENT\"", device.Screen());
            device.Send("tap btnUpdate", "type etCurrentEdit 40\\n");
            Assert.Contains("#btnWaist \"40 ''\"", device.Screen());
            Assert.Equal(40, anna.Measurements.Last(m => m.MeasurementTypeId == 23).Value);

            // The first UPDATE tap makes the field editable and the second saves it, with no
            // action key typed.
            device.Send("item listViewMenuList 3", "tap btnUpdateSyst", "type etSystEdit 121", "tap btnUpdateSyst");
            Assert.Contains("#etSystEdit \"121\"", device.Screen());
            Assert.Equal(121, anna.Measurements.Last(m => m.MeasurementTypeId == 2).Value);
            // The keyboard's action key saves as UPDATE does.
            device.Send("tap btnUpdateSyst", "type etSystEdit 128\\n", "tap btnUpdateDias", "type etDiasEdit 82\\n");
            // After saving, the field goes back to disabled with the new value.
            Assert.Contains("#etDiasEdit \"82\" [disabled]", device.Screen());
            Assert.Equal(128, anna.Measurements.Last(m => m.MeasurementTypeId == 2).Value);
            Assert.Equal(82, anna.Measurements.Last(m => m.MeasurementTypeId == 3).Value);
        }
    }
}
