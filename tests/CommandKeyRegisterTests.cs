/*
 * Builds presets with CommandKeyRegister's constructors and checks what each copy keeps: from a
 * plain Register, the ID, page and name with State left Off; from another preset, State as well.
 * The last test counts PropertyChanged names to show that only a real State change raises the
 * event.
 */
using System.Collections.Generic;
using Spyder.Client.Common;
using Xunit;

namespace SpyderPresetRecall.Tests
{
    /// <summary>
    /// The rules that the preset list rests on: how a preset is built from the server's register,
    /// and when its State tells the list to redraw.
    /// </summary>
    public class CommandKeyRegisterTests
    {
        [Fact]
        public void FromPlainRegisterTakesItsValuesAndStaysOff()
        {
            var preset = new CommandKeyRegister(new Register { RegisterID = 5, PageIndex = 2, Name = "Opening" });

            Assert.Equal(5, preset.RegisterID);
            Assert.Equal(2, preset.PageIndex);
            Assert.Equal("Opening", preset.Name);
            Assert.Equal(State.Off, preset.State);
        }

        [Fact]
        public void FromCommandKeyRegisterTakesItsStateToo()
        {
            // Program differs from the default Off, so the copy's State can only match by being
            // copied.
            var source = new CommandKeyRegister(new Register { RegisterID = 7, Name = "Keynote" }) { State = State.Program };

            var preset = new CommandKeyRegister(source);

            Assert.Equal(7, preset.RegisterID);
            Assert.Equal(State.Program, preset.State);
        }

        [Fact]
        public void StateChangeIsAnnouncedOnceAndTheSameValueNotAtAll()
        {
            var preset = new CommandKeyRegister();
            var changed = new List<string>();
            preset.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            preset.State = State.Preview;
            // Assigning the value State already holds must raise nothing, which leaves a single
            // entry.
            preset.State = State.Preview;

            Assert.Equal(new[] { "State" }, changed);
        }
    }
}
