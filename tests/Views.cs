/*
 * Checks the embedded views without running WPF. Each theory case loads one XAML resource and
 * confirms that its root is a Window and that each listed x:Name exists, with the element type
 * after a colon where one is given. It also confirms that each listed x:Key exists, either as an
 * element whose TargetType matches or as a SolidColorBrush. A few per-file layout checks follow,
 * and a separate fact checks the embedded pictures.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CalteRen.Tests
{
    // The views are loaded at run time by name (Program.LoadXaml); WPF does not run here, so each
    // is read as XML and checked for every name and resource key the window code looks up.
    public class Views
    {
        /// <summary>
        /// The XAML language namespace, which qualifies the Name and Key attributes.
        /// </summary>
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        static XElement Named(XDocument view, string name)
        {
            // SingleOrDefault throws when two elements share a name, so a duplicate name fails the
            // test as well.
            return view.Descendants().SingleOrDefault(e => (string)e.Attribute(X + "Name") == name);
        }

        [Theory]
        [InlineData("setup.xaml", "TitleBar MinButton:Button CloseButton:Button Mark:Image Logo:Image VersionText:TextBlock Page0 Page1 Page2 Page3 Page4 "
            + "WelcomeTitle:TextBlock WelcomeBody:TextBlock EulaBox:TextBox AcceptChip:ToggleButton Folders:WrapPanel Needs:TextBlock FolderBox:TextBox "
            + "BrowseButton:Button SpaceText:TextBlock OtherText:TextBlock NukeChip:ToggleButton CopyLine:TextBlock CopyFile:TextBlock Bar:ProgressBar "
            + "DoneTitle:TextBlock DoneText:TextBlock Status:TextBlock BackButton:Button NextButton:Button",
            "Title:TextBlock Body:TextBlock Quiet:Button Input:TextBox Tag:Border Text Good Bad Accent")]
        [InlineData("uninstall.xaml", "Heading:TextBlock Body:TextBlock KeepButton:Button RemoveButton:Button", "")]
        [InlineData("update.xaml", "TitleBar Heading:TextBlock Body:TextBlock List:StackPanel Status:TextBlock Bar:ProgressBar Version:TextBlock "
            + "LaterButton:Button UpdateButton:Button",
            "SectionHead:TextBlock Quiet:Button Badge:Border BadgeText:TextBlock PackChip:Border PackChipText:TextBlock Row:ToggleButton Offer:Border "
            + "Link:Button Fold:ToggleButton Text Muted Soft Faint Accent Bad")]
        public void EachViewHoldsWhatItsWindowLooksUp(string file, string names, string keys)
        {
            // Resource names are "CalteRen." plus the file name. A missing resource gives a null
            // stream, and Load throws on it.
            var view = XDocument.Load(typeof(Program).Assembly.GetManifestResourceStream("CalteRen." + file));
            Assert.Equal("Window", view.Root.Name.LocalName);
            foreach (var name in names.Split(' '))
            {
                var e = Named(view, name.Split(':')[0]);
                Assert.True(e != null, file + " lacks " + name);
                if (name.Contains(":")) Assert.Equal(name.Split(':')[1], e.Name.LocalName);
            }
            // Collects keyed elements at any depth. ToDictionary throws on a repeated key, so a
            // key defined twice also fails.
            var resources = view.Root.Descendants().Where(e => e.Attribute(X + "Key") != null).ToDictionary(e => (string)e.Attribute(X + "Key"));
            // RemoveEmptyEntries lets the uninstall case pass an empty key list and check no
            // resources.
            foreach (var key in keys.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                Assert.True(resources.ContainsKey(key.Split(':')[0]), file + " lacks the resource " + key);
                // A key with a type, such as "Title:TextBlock", needs TargetType "TextBlock". A
                // bare key, such as "Accent", must be a SolidColorBrush.
                if (key.Contains(":")) Assert.Equal(key.Split(':')[1], (string)resources[key.Split(':')[0]].Attribute("TargetType"));
                else Assert.Equal("SolidColorBrush", resources[key].Name.LocalName);
            }
            if (file == "setup.xaml")
                Assert.Single(Enumerable.Range(0, 5).Select(i => Named(view, "Page" + i).Parent).Distinct().Where(p => p.Name.LocalName == "Grid"));
            // The uninstall window must set its Height.
            if (file == "uninstall.xaml") Assert.NotNull(view.Root.Attribute("Height"));
            if (file == "update.xaml")
            {
                // List must sit inside a ScrollViewer, and the Later and Update buttons must share
                // one StackPanel.
                Assert.Equal("ScrollViewer", Named(view, "List").Parent.Name.LocalName);
                Assert.Equal("StackPanel", Named(view, "LaterButton").Parent.Name.LocalName);
                Assert.Same(Named(view, "LaterButton").Parent, Named(view, "UpdateButton").Parent);
            }
        }

        [Fact]
        public void ThePicturesAreEmbedded()
        {
            // Each picture must be embedded under the same "CalteRen." prefix as the views.
            foreach (var name in new[] { "icon.png", "mark.png", "logo.png" })
                Assert.NotNull(typeof(Program).Assembly.GetManifestResourceStream("CalteRen." + name));
        }
    }
}
