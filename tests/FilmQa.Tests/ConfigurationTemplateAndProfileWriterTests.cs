using System;
using System.IO;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    /// <summary>
    /// The case container after the start, behind its licence check: the configuration its host
    /// form writes and reads, cases made from templates, the profile writers.
    /// </summary>
    public class ConfigurationTemplateAndProfileWriterTests
    {
        static void ShowAndClose(Form Form)
        {
            Form.Shown += (s, e) => Form.Close();
            Form.ShowDialog();
        }

        // The case-holding controls keep a configuration: the host form writes it at exit and, at
        // the next start, applies it before the hosted control's own Load runs. The configuration
        // folder (under ApplicationData, which Mono takes from XDG_CONFIG_HOME) is a temporary one.
        [Fact]
        public void ConfigurationWrittenAtExitIsAppliedBeforeTheClientLoadsAtTheNextStart()
        {
            string configHomeBefore = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string configHome = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            try
            {
                using (var first = new FormFromControl(new BaseControlTreatmentCaseRef()))
                {
                    first.ConfigurationLoadAtStart = false;
                    ShowAndClose(first);
                    Assert.True(File.Exists(first.ConfigurationFileNameDefault));
                }

                var client = new BaseControlTreatmentCaseRef();
                bool? loadAtStartSeenAtLoad = null;
                client.Load += (s, e) => loadAtStartSeenAtLoad = ((FormFromControl)client.ParentForm).ConfigurationLoadAtStart;
                using (var next = new FormFromControl(client)) ShowAndClose(next);
                Assert.False(loadAtStartSeenAtLoad);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHomeBefore);
                if (Directory.Exists(configHome)) Directory.Delete(configHome, true);
            }
        }

        // A hosted control that keeps one value in the configuration.
        class SavedValueControl : BaseControlTreatmentCaseRef
        {
            public int Value;
            public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) => info.AddValue(prefix + "Value", Value);
            public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) => Value = info.GetInt32(prefix + "Value");
        }

        // With "Load configuration at start" unticked, the next start applies none of the saved
        // configuration, and the item stays unticked.
        [Fact]
        public void ConfigurationIsNotAppliedAtTheNextStartWhenLoadAtStartIsUnticked()
        {
            string configHomeBefore = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string configHome = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            try
            {
                using (var first = new FormFromControl(new SavedValueControl() { Value = 42 }))
                {
                    first.ConfigurationLoadAtStart = false;
                    ShowAndClose(first);
                }

                var client = new SavedValueControl();
                using (var next = new FormFromControl(client))
                {
                    Assert.Equal(0, client.Value);
                    Assert.False(next.ConfigurationLoadAtStart);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHomeBefore);
                if (Directory.Exists(configHome)) Directory.Delete(configHome, true);
            }
        }

        // A case made from objects, as a template makes it, gets the default objects their unmet
        // dependences name, placed and linked as TObjAdd does.
        [Fact]
        public void CaseFromTemplateObjectsGetsTheirDefaultDependences()
        {
            var user = new TreatmentObject();
            user.Dependence_Add(new TreatmentDependence(typeof(ITreatmentObject_FilmBackground)) { TypeDefault = typeof(TreatmentObject_FilmBackgroundBlank) });

            var tc = new TreatmentCase(new TreatmentCaseHeader(), new ITreatmentObject[] { user, null });

            Assert.Equal(2, tc.TObj.Length);
            Assert.IsType<TreatmentObject_FilmBackgroundBlank>(tc.TObj[0]);
            Assert.Same(user, tc.TObj[1]);
            Assert.Same(tc.TObj[0], user.Dependence[0].Obj);
            Assert.Same(tc, tc.TObj[0].ParentCase);
            Assert.False(tc.DataChanged);
        }

        // The default profile writer writes a profile chart's series as tab separated columns.
        [Fact]
        public void DefaultProfileWriterWritesTheChartsSeries()
        {
            string file = Path.Combine(Path.GetTempPath(), "profile-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                using (var chart = new UnitNumberChartWinCtrl())
                {
                    chart.DataSource_Label("Profile", null, null, "position", "dose", "x", "D");
                    chart.DataSource_Value("film", new[] { 0.0, 1.0 }, new[] { 2.0, 3.0 });
                    Type writerType = UnitNumberProfileFileHandlerColl.HandlerTypes[0];
                    var writer = (IFileHandler<UnitNumberChartWinCtrl>)Activator.CreateInstance(writerType);

                    writer.Writer(chart, file);
                }
                string[] lines = File.ReadAllLines(file);
                Assert.Equal(3, lines.Length);
                Assert.StartsWith("film ", lines[0]);
                Assert.Equal("0\t2", lines[1]);
                Assert.Equal("1\t3", lines[2]);
            }
            finally { File.Delete(file); }
        }
    }
}
