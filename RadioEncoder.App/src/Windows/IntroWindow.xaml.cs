/*
 * Walks the presenter through a fixed five-slide introduction, keeping the current slide in
 * _index. On each advance it redraws the image, the localized title and body, the button label and
 * the progress dots together. Next moves forward until the last slide, where the same button
 * finishes instead. Skip finishes at once, and finishing only sets IntroSeen on the container's
 * settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RadioEncoder.App.Localization;

namespace RadioEncoder.App.Windows;

/// <summary>
/// First-launch walkthrough: five slides (image + copy) with Next/Skip/Get
/// Started. Finishing or skipping marks <c>Settings.IntroSeen</c>.
/// </summary>
public partial class IntroWindow : Window
{
    private readonly AppContainer _container;
    /// <summary>
    /// _index starts at 0 and only ever increases. It never goes past Slides.Length - 1, because
    /// Next_Click finishes instead of advancing when it is on the last slide.
    /// </summary>
    private int _index;

    public IntroWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        BuildDots();
        RenderSlide();
    }

    private sealed record Slide(string Image, string TitleKey, string BodyKey);

    private static readonly Slide[] Slides =
    [
        new("onboarding_welcome.png", "Intro_Slide1_Title", "Intro_Slide1_Body"),
        new("onboarding_mixer.png", "Intro_Slide2_Title", "Intro_Slide2_Body"),
        new("onboarding_noise.png", "Intro_Slide3_Title", "Intro_Slide3_Body"),
        new("onboarding_jingles.png", "Intro_Slide4_Title", "Intro_Slide4_Body"),
        new("onboarding_everywhere.png", "Intro_Slide5_Title", "Intro_Slide5_Body"),
    ];

    /// <summary>
    /// Recreates every dot on each call. The dot at _index is drawn 20 wide instead of 7 and uses
    /// the brand brush.
    /// </summary>
    private void BuildDots()
    {
        DotsPanel.Items.Clear();
        for (var i = 0; i < Slides.Length; i++)
        {
            DotsPanel.Items.Add(new Border
            {
                Width = i == _index ? 20 : 7,
                Height = 7,
                Margin = new Thickness(3, 0, 3, 0),
                CornerRadius = new CornerRadius(999),
                Background = (Brush)FindResource(i == _index ? "BrandBrush" : "LineBrush"),
            });
        }
    }

    private void RenderSlide()
    {
        var slide = Slides[_index];
        // Slide images load as pack resources from Assets/Images in the application assembly, by
        // the file name stored in the slide record.
        var uri = new Uri($"pack://application:,,,/Assets/Images/{slide.Image}", UriKind.Absolute);
        SlideImage.Source = new BitmapImage(uri);
        SlideTitle.Text = Loc.Instance[slide.TitleKey];
        SlideBody.Text = Loc.Instance[slide.BodyKey];
        // The last slide shows the Get Started label, which matches the point where Next_Click
        // switches to Finish.
        NextButton.Content = Loc.Instance[_index == Slides.Length - 1 ? "Intro_GetStarted" : "Intro_Next"];
        BuildDots();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_index == Slides.Length - 1)
        {
            Finish();
            return;
        }
        _index++;
        RenderSlide();
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => Finish();

    /// <summary>
    /// Finish only sets the flag; nothing in this window closes it.
    /// </summary>
    private void Finish()
    {
        _container.Settings.IntroSeen = true;
    }
}
