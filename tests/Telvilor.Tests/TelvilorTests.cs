namespace PrisaNix.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;
    using Xunit;

    /// <summary>
    /// One class, so that the tests run one after another against the one device stand-in.
    /// </summary>
    public class TelvilorTests : IClassFixture<Device>
    {
        private readonly Device device;
        private readonly Telvilor telvilor;

        public TelvilorTests(Device device)
        {
            this.device = device;
            // xUnit builds a new instance for each test, so this clears the commands from earlier
            // tests; otherwise Received could find an earlier test's match and return its
            // position.
            device.Clear();
            telvilor = device.Connect();
        }

        /// <summary>
        /// The helper fails the test when the get reports failure, so callers only see a value the
        /// device answered with.
        /// </summary>
        private string Get(string functionName)
        {
            string value;
            Assert.True(telvilor.GetTelvilorParameter(functionName, out value));
            return value;
        }

        // What a caller does

        [Fact]
        public void ConstructorListsTheModelsOfTheModelFile()
        {
            // No port or model is set, so only the model file is read here and no command reaches
            // the device.
            Assert.Equal(new[] { "TV-210", "TV-220" }, new Telvilor().SupportedModels);
        }

        [Fact]
        public void SelectingAModelLoadsItsFunctionsAndInputs()
        {
            // The model file is expected in the current directory, and after Connect selects
            // TV-210, TelvilorXmlFile is expected to hold its full path.
            var modelFile = Path.Combine(Directory.GetCurrentDirectory(), "Telvilor.xml");
            Assert.Equal(new[] { "Brightness", "Contrast", "Aspect Ratio" }, telvilor.SupportedFunctions);
            Assert.Equal(new[] { "Composite", "S-Video", "Component" }, telvilor.InputSelectorText);
            Assert.Equal(modelFile, telvilor.TelvilorXmlFile);

            // Setting the file instead of the model is also expected to select a model, and here
            // it is TV-220, not the first entry of SupportedModels that Connect picks.
            var byFile = new Telvilor();
            byFile.TelvilorXmlFile = modelFile;
            Assert.Equal("TV-220", byFile.TelvilorModel);
            Assert.Equal(3, byFile.SupportedFunctions.Count);
        }

        [Fact]
        public void DescribesTheModelFromItsFile()
        {
            string setValue;
            string getValue;
            telvilor.GetControlTypeValues("Contrast", out setValue, out getValue);
            Assert.Equal(new[] { "1", "2" }, new[] { setValue, getValue });
            Assert.Equal(new[] { "4:3", "16:9", "Panorama" }, telvilor.GetFunctionParameters("Aspect Ratio"));
            Assert.Equal(new[] { "0", "100" }, telvilor.GetParameterRange("Brightness", "Level"));
            Assert.Equal(10, telvilor.FactoryResetTimeout);
            Assert.Equal(
                new[] { "64", "32", "255", "0", "127", "0", "200", "180", "50", "40" },
                new[] { telvilor.DefaultHS, telvilor.DefaultVS, telvilor.MaxHS, telvilor.MinHS, telvilor.MaxVS, telvilor.MinVS,
                        telvilor.MaxHZ, telvilor.MaxVZ, telvilor.MinHZ, telvilor.MinVZ });
        }

        [Fact]
        public void GetReadsANumberFromTheDevice()
        {
            Assert.True(telvilor.SetTelvilorParameter("Brightness", "50"));
            Assert.Equal("50", Get("Brightness"));
        }

        [Fact]
        public void SetOfAnEnumeratedFunctionSendsTheValueAtThatPosition()
        {
            // Position 2 is Panorama in the list from GetFunctionParameters; the device is
            // expected to receive the number 8, and Get is expected to turn the stored 8 back into
            // position 2.
            Assert.True(telvilor.SetTelvilorParameter("Aspect Ratio", "2"));
            Assert.True(device.Received("Y 1 12 8") >= 0);
            Assert.Equal("2", Get("Aspect Ratio"));
        }

        [Fact]
        public void FactoryResetClearsTheDeviceAndPingsIt()
        {
            Assert.True(telvilor.SetTelvilorParameter("Contrast", "70"));
            Assert.True(telvilor.SendFactoryReset());
            Assert.True(device.Received("Y 1 99 1") >= 0);
            Assert.True(device.Received("Y 2 98") >= 0);
            Assert.Equal("0", Get("Contrast"));
        }

        [Fact]
        public void ResetToVgaSendsResolutionAndRefreshRate()
        {
            Assert.True(telvilor.SendResetToVGA());
            // Only the arrival of both commands is checked, not their order.
            Assert.True(device.Received("Y 1 30 0") >= 0);
            Assert.True(device.Received("Y 1 31 60") >= 0);
        }

        [Fact]
        public void OutputPositionIsSetSavedAndReadBack()
        {
            string hStart;
            string vStart;
            Assert.True(telvilor.SetHorizontalStart("100"));
            Assert.True(device.Received("Y 1 46") > device.Received("Y 1 40 100"));
            // IndexOf finds the first match, so the log is cleared here so that the second lookup
            // of Y 1 46 finds the one sent after the vertical start.
            device.Clear();
            Assert.True(telvilor.SetVerticalStart("20"));
            Assert.True(device.Received("Y 1 46") > device.Received("Y 1 41 20"));
            Assert.True(telvilor.GetHorizontalStart(out hStart));
            Assert.True(telvilor.GetVerticalStart(out vStart));
            Assert.Equal(new[] { "100", "20" }, new[] { hStart, vStart });
        }

        [Fact]
        public void ZoomIsSetAfterTheAspectRatioAndReadBack()
        {
            string horizZoom;
            string vertZoom;
            Assert.True(telvilor.SetHorizZoom("120"));
            Assert.True(telvilor.SetVertZoom("90"));
            Assert.True(telvilor.GetHorizZoom(out horizZoom));
            Assert.True(telvilor.GetVertZoom(out vertZoom));
            Assert.Equal(new[] { "120", "90" }, new[] { horizZoom, vertZoom });
            // With an upper bound one below the position of the zoom set, the 44 command must be
            // logged, since -1 is outside the range, and must come before the horizontal zoom.
            Assert.InRange(device.Received("Y 1 44 9"), 0, device.Received("Y 1 42 120") - 1);
        }

        [Fact]
        public void OutputModeIsSetAndSaved()
        {
            Assert.True(telvilor.SetCurrentOutMode());
            Assert.True(telvilor.SaveOutputMode());
            Assert.True(device.Received("Y 1 45 0") >= 0);
            Assert.True(device.Received("Y 1 46") >= 0);
        }

        [Fact]
        public void InputSelectorShowsTheButtonThatWasSet()
        {
            List<bool> buttons;
            // The selector takes a zero-based position: 2 selects the third of the three inputs,
            // as the button list below shows.
            Assert.True(telvilor.SetInputSelectorValue(2));
            Assert.True(telvilor.GetInputSelectorValues(out buttons));
            Assert.Equal(new[] { false, false, true }, buttons);
        }

        [Fact]
        public void BlankIsSetAndReadBack()
        {
            bool blank;
            Assert.True(telvilor.SetBlankValue("1"));
            // Both directions are tested, so a value stuck at true or at false cannot pass.
            Assert.True(telvilor.GetBlankValue(out blank));
            Assert.True(blank);
            Assert.True(telvilor.SetBlankValue("0"));
            Assert.True(telvilor.GetBlankValue(out blank));
            Assert.False(blank);
        }

        [Fact]
        public void FreezeIsSetAndReadBack()
        {
            bool freeze;
            Assert.True(telvilor.SetFreezeValue("1"));
            Assert.True(telvilor.GetFreezeValue(out freeze));
            Assert.True(freeze);
            Assert.True(telvilor.SetFreezeValue("0"));
            Assert.True(telvilor.GetFreezeValue(out freeze));
            Assert.False(freeze);
        }

        [Fact]
        public void SaveSettingsWritesEveryFunctionAndReportsProgress()
        {
            // GetTempFileName creates an empty file, so here the save writes over an existing
            // file.
            var path = Path.GetTempFileName();
            var progress = new List<int>();
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            // Progress events can arrive on another thread, and after SaveSettings returns, hence
            // the lock and the wait further down.
            worker.ProgressChanged += (sender, e) =>
            {
                lock (progress)
                {
                    progress.Add(e.ProgressPercentage);
                }
            };
            telvilor.SetTelvilorParameter("Brightness", "40");
            telvilor.SetTelvilorParameter("Contrast", "60");
            telvilor.SetTelvilorParameter("Aspect Ratio", "1");

            // SaveSettings is called directly, not from DoWork; the worker is used only to report
            // progress.
            telvilor.SaveSettings(path, worker);

            // Functions are read back in file order as Name=ParameterValue pairs, and Aspect Ratio
            // keeps the position passed to SetTelvilorParameter.
            var saved = from f in XElement.Load(path).Elements("Function")
                        select f.Element("Name").Value + "=" + f.Element("ParameterValue").Value;
            Assert.Equal(new[] { "Brightness=40", "Contrast=60", "Aspect Ratio=1" }, saved);
            Assert.True(SpinWait.SpinUntil(() => { lock (progress) { return progress.Count == 3; } }, 2000));
            // The expected values equal i * 100 / 3 in integer arithmetic for i = 0, 1 and 2 (2 *
            // 100 / 3 = 66), so no 100 is expected. They are sorted because the events may arrive
            // out of order.
            Assert.Equal(new[] { 0, 33, 66 }, progress.OrderBy(p => p));
            File.Delete(path);
        }

        [Fact]
        public void LoadSettingsSetsTheSavedValuesThenSendsAfterLoadCmds()
        {
            var path = Path.GetTempFileName();
            telvilor.SetTelvilorParameter("Brightness", "25");
            telvilor.SetTelvilorParameter("Aspect Ratio", "0");
            // This overload takes no worker, and the values changed afterwards give the load
            // something to restore.
            telvilor.SaveSettings(path);
            telvilor.SetTelvilorParameter("Brightness", "90");
            telvilor.SetTelvilorParameter("Aspect Ratio", "2");

            telvilor.LoadSettings(path);

            Assert.Equal(new[] { "25", "0" }, new[] { Get("Brightness"), Get("Aspect Ratio") });
            Assert.True(device.Received("Y 1 60") > device.Received("Y 1 12 3"));
            File.Delete(path);
        }

        // The rules and error paths

        [Fact]
        public void AModelNumberThatNoFileListsLeavesTheSelection()
        {
            var modelFile = telvilor.TelvilorXmlFile;
            // An unknown model number leaves both the model and its file unchanged rather than
            // clearing them.
            telvilor.TelvilorModel = "TV-999";
            Assert.Equal("TV-210", telvilor.TelvilorModel);
            Assert.Equal(modelFile, telvilor.TelvilorXmlFile);
        }

        [Fact]
        public void CallsThatTheModelFileDoesNotDescribeReturnFalse()
        {
            string value;
            // Sharpness is not in the model file, so both the set and the get are expected to
            // fail.
            Assert.False(telvilor.SetTelvilorParameter("Sharpness", "1"));
            Assert.False(telvilor.GetTelvilorParameter("Sharpness", out value));

            // A model with a read-only function and no OutputAspectRatioCmd.
            var modelFile = Path.Combine(Directory.GetCurrentDirectory(), "ReadOnly.xml");
            // The function has a GetValue but no SetValue, and the zoom commands come without an
            // OutputAspectRatioCmd; all three sets are expected to return false. Tests in this
            // class run one at a time, so no other test's Telvilor sees the file.
            File.WriteAllText(modelFile,
                "<Telvilor><SupportedModels><ModelNumber>TV-100</ModelNumber></SupportedModels>" +
                "<Function><Name>Signal</Name><Value>70</Value><GetValue>2</GetValue></Function>" +
                "<SetOutputPositionCmd><HorizZoomCmd><SetValue>1</SetValue><FunctionValue>42</FunctionValue></HorizZoomCmd>" +
                "<VertZoomCmd><SetValue>1</SetValue><FunctionValue>43</FunctionValue></VertZoomCmd></SetOutputPositionCmd></Telvilor>");
            try
            {
                var readOnly = new Telvilor();
                readOnly.SerialPort = device.Port;
                readOnly.TelvilorModel = "TV-100";
                Assert.False(readOnly.SetTelvilorParameter("Signal", "1"));
                Assert.False(readOnly.SetHorizZoom("120"));
                Assert.False(readOnly.SetVertZoom("90"));
            }
            finally
            {
                File.Delete(modelFile);
            }
        }

        [Fact]
        public void AGetReturnsFalseWhenNothingAnswersAndAFailedCommandClosesThePort()
        {
            using (var silent = new Device())
            {
                Process.Start("kill", "-STOP " + silent.Process.Id).WaitForExit();
                string value;
                telvilor.SerialPort = silent.Port;
                var watch = Stopwatch.StartNew();
                Assert.False(telvilor.GetTelvilorParameter("Brightness", out value));
                // A get with no reply is expected to wait at least 4.9 seconds before giving up.
                Assert.True(watch.ElapsedMilliseconds >= 4900);
                // On failure the out value is expected to be empty, not null.
                Assert.Equal("", value);

                // The device goes away while a get waits for its reply: the error reaches the
                // caller, and the port is closed, so it can be pointed at another device.
                var reading = Task.Run(() => telvilor.GetTelvilorParameter("Brightness", out value));
                Thread.Sleep(1000);
                silent.Process.Kill();
                // GetResult rethrows the task's exception directly, not wrapped in an
                // AggregateException.
                Assert.ThrowsAny<Exception>(() => reading.GetAwaiter().GetResult());
            }
            using (var full = new Device())
            {
                // Sets to a stopped device fill its input until a write waits; then the device goes
                // away, and that port is closed as well.
                Process.Start("kill", "-STOP " + full.Process.Id).WaitForExit();
                telvilor.SerialPort = full.Port;
                var call = Stopwatch.StartNew();
                // The loop has no exit of its own, so only an exception ends the task.
                var writing = Task.Run(() =>
                {
                    while (true)
                    {
                        // The watch restarts before each set, so a time over one second means a
                        // single set has been blocked that long on the full input.
                        call.Restart();
                        telvilor.SetTelvilorParameter("Brightness", "42");
                    }
                });
                // This SpinUntil has no timeout and waits as long as no set blocks.
                SpinWait.SpinUntil(() => call.ElapsedMilliseconds > 1000);
                full.Process.Kill();
                Assert.ThrowsAny<Exception>(() => writing.GetAwaiter().GetResult());
            }
            // Back on the shared device, a set and a get are expected to work after both failures.
            telvilor.SerialPort = device.Port;
            Assert.True(telvilor.SetTelvilorParameter("Contrast", "25"));
            Assert.Equal("25", Get("Contrast"));
        }

        [Fact]
        public void ACancelledSaveWritesNoFile()
        {
            // A fresh name whose file does not yet exist, so the file can only appear if the save
            // writes it.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            // Cancelling before any run sets CancellationPending, so SaveSettings sees the request
            // from its start. CancelAsync throws InvalidOperationException unless
            // WorkerSupportsCancellation is true.
            worker.CancelAsync();
            telvilor.SaveSettings(path, worker);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AModelFileThatIsNotWellFormedMakesTheConstructorThrow()
        {
            var modelFile = Path.Combine(Directory.GetCurrentDirectory(), "Broken.xml");
            // An unclosed document in the current directory; the test expects the constructor to
            // reach it and let the XmlException through.
            File.WriteAllText(modelFile, "<Telvilor><SupportedModels>");
            try
            {
                Assert.Throws<XmlException>(() => new Telvilor());
            }
            finally
            {
                File.Delete(modelFile);
            }
        }
    }
}
