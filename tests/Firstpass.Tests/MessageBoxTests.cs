/*
 * Tests FirstpassMessageBox under a Canvas named MainCanvas. Boxes shown together wait in a queue
 * and appear one at a time, and each button click reports its result through the callback. The box
 * type, the label arguments and the last flag decide which buttons show, what they say and which
 * sprite each gets. A clicked box is removed only when Host.Step ends the frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Result = FirstpassMessageBox.DialogResult;

namespace Firstpass.Tests
{
    /// <summary>Message boxes under MainCanvas.</summary>
    public class MessageBoxTests : LaunchTest
    {
        /// <summary>
        /// Every Show here passes results.Add as its callback, so the list holds the answers in
        /// click order.
        /// </summary>
        readonly List<Result> results = new List<Result>();

        public MessageBoxTests()
        {
            new GameObject("MainCanvas").AddComponent<Canvas>();
        }

        /// <summary>
        /// Finds a child of the open box by a path relative to it, such as
        /// Content/Buttons/OKButton.
        /// </summary>
        static Transform Part(string path)
        {
            return MessageBox().transform.Find(path);
        }

        [Fact]
        public void QueuedBoxesShowOneAtATime()
        {
            FirstpassMessageBox.Show("first", results.Add);
            // This box queues behind the open one, so the text still reads "first".
            FirstpassMessageBox.Show("second", results.Add);
            Assert.Equal("first", MessageText());

            Click("OKButton");
            Assert.Equal(new[] { Result.OK }, results);
            // The first box goes at the end of the frame.
            Host.Step();
            Assert.Equal("second", MessageText());

            Click("CancelButton");
            Host.Step();
            Assert.Null(MessageBox());
            Assert.Equal(new[] { Result.OK, Result.CANCEL }, results);
        }

        [Fact]
        public void ButtonsFollowTheBoxOptions()
        {
            FirstpassMessageBox.Show("ok only", results.Add, FirstpassMessageBox.MessageBoxType.OK, "Yes");
            Assert.False(Part("Content/Buttons/CancelButton").gameObject.activeSelf);
            Assert.Equal("Yes", Part("Content/Buttons/OKButton/Text").GetComponent<Text>().text);
            Assert.Equal("button_yellow", Part("Content/Buttons/OKButton").GetComponent<Image>().sprite.name);
            // The close button reports Close, not CANCEL, as the final assertion shows.
            Click("CloseButton");
            Host.Step();

            // A null OK label falls back to "OK", and the last argument true swaps the colours: OK
            // turns blue and Cancel yellow, where the first box had a yellow OK.
            FirstpassMessageBox.Show("focus", results.Add, FirstpassMessageBox.MessageBoxType.OKCANCEL, null, "No", true);
            Assert.True(Part("Content/Buttons/CancelButton").gameObject.activeSelf);
            Assert.Equal("OK", Part("Content/Buttons/OKButton/Text").GetComponent<Text>().text);
            Assert.Equal("No", Part("Content/Buttons/CancelButton/Text").GetComponent<Text>().text);
            Assert.Equal("button_blue", Part("Content/Buttons/OKButton").GetComponent<Image>().sprite.name);
            Assert.Equal("button_yellow", Part("Content/Buttons/CancelButton").GetComponent<Image>().sprite.name);
            // The result is recorded on the click itself, so no frame needs to end before checking
            // the list.
            Click("OKButton");

            Assert.Equal(new[] { Result.Close, Result.OK }, results);
        }
    }
}
