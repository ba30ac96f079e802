using System;
using System.Text;
using UnityEngine;
using Xunit;

namespace Firstpass.Tests
{
    public class GameVersionTests : LaunchTest
    {
        [Fact]
        public void OrdersByNumbersThenBuildTime()
        {
            var a = new GameVersion(1, 2, 3, "202401011200");
            var b = new GameVersion(1, 2, 3, "202401011201");
            Assert.True(a < b);
            Assert.True(b > a);
            Assert.True(new GameVersion(1, 3, 0, "200001010000") > b);
            Assert.False(a > new GameVersion(1, 2, 3, "202401011200"));
        }
    }
}
