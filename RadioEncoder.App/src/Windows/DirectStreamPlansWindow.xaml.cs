/*
 * Loads the streaming plans and payment gateways, then builds one card with an order button per
 * plan. When there is more than one gateway, it also adds a row of gateway buttons, with the first
 * one preselected. Ordering checks the email, asks the server for a checkout for that plan and
 * gateway, and opens the checkout URL in the browser. It then shows the confirm window modally
 * with the order reference. If payment is confirmed there, this window closes with true. A single
 * flag allows only one order at a time across all cards.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RadioEncoder.App.Localization;
using RadioEncoder.Core.Net;

namespace RadioEncoder.App.Windows;

public partial class DirectStreamPlansWindow : Window
{
    private readonly AppContainer _container;
    /// <summary>
    /// Stays null until LoadAsync succeeds.
    /// </summary>
    private DirectStreamPlans? _plans;
    /// <summary>
    /// Stays null when there are one or no gateways, and is then passed to the checkout call as
    /// null.
    /// </summary>
    private string? _selectedGateway;
    /// <summary>
    /// Shared by every card, so other order buttons do nothing while an order runs, even though
    /// only the clicked button is disabled.
    /// </summary>
    private bool _ordering;

    public DirectStreamPlansWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _plans = await _container.Session.Api.DirectStreamPlansAsync();
            SubtitleText.Text = string.Format(Loc.Instance["DirectStream_Plans_Subtitle"], _plans.Currency);

            // With a single gateway, no picker is shown and no gateway is selected.
            if (_plans.Gateways.Count > 1)
            {
                GatewayPanel.Visibility = Visibility.Visible;
                GatewayButtonsPanel.Children.Clear();
                foreach (var gateway in _plans.Gateways)
                {
                    var button = new Button
                    {
                        Content = GatewayLabel(gateway),
                        Style = (Style)FindResource("SecondaryButton"),
                        Margin = new Thickness(0, 0, 8, 8),
                        Tag = gateway
                    };
                    // Each handler captures its own gateway, because a foreach variable is fresh
                    // on every iteration.
                    button.Click += (_, _) =>
                    {
                        _selectedGateway = gateway;
                        HighlightSelectedGateway();
                    };
                    GatewayButtonsPanel.Children.Add(button);
                }
                _selectedGateway = _plans.Gateways.FirstOrDefault();
                HighlightSelectedGateway();
            }

            PlansPanel.Children.Clear();
            foreach (var plan in _plans.Plans)
            {
                PlansPanel.Children.Add(BuildPlanCard(plan));
            }
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // The loading bar is hidden whether loading succeeded or failed.
            LoadingBar.Visibility = Visibility.Collapsed;
        }
    }

    private void HighlightSelectedGateway()
    {
        foreach (Button button in GatewayButtonsPanel.Children)
        {
            // Tag holds the gateway string, so Equals compares the two by value.
            var isSelected = Equals(button.Tag, _selectedGateway);
            button.Background = isSelected
                ? (System.Windows.Media.Brush)FindResource("BrandBrush")
                : (System.Windows.Media.Brush)FindResource("Surface2Brush");
        }
    }

    /// <summary>
    /// One known key has a fixed spelling. Any other key gets its first letter uppercased, for
    /// example "card" becomes "Card". An empty key is returned as is, since key[0] would throw.
    /// </summary>
    private static string GatewayLabel(string key) => key switch
    {
        "seerbit" => "SeerBit",
        "" => key,
        _ => char.ToUpper(key[0]) + key[1..]
    };

    private Border BuildPlanCard(DirectStreamPlan plan)
    {
        var card = new Border
        {
            Style = (Style)FindResource("DeckCard"),
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(18)
        };

        var stack = new StackPanel();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameText = new TextBlock
        {
            Text = char.ToUpper(plan.Plan[0]) + plan.Plan[1..],
            Style = (Style)FindResource("TitleText"),
            FontSize = 16
        };
        Grid.SetColumn(nameText, 0);
        var priceText = new TextBlock
        {
            Text = FormatAmount(plan.AmountMinor),
            Style = (Style)FindResource("TitleText"),
            FontSize = 16,
            Foreground = (System.Windows.Media.Brush)FindResource("BrandBrush")
        };
        Grid.SetColumn(priceText, 1);

        header.Children.Add(nameText);
        header.Children.Add(priceText);
        stack.Children.Add(header);

        stack.Children.Add(new TextBlock
        {
            Text = string.Format(Loc.Instance["DirectStream_Plans_Listeners"], plan.Listeners) +
                   " · " + string.Format(Loc.Instance["DirectStream_Plans_Bitrate"], plan.BitrateKbps),
            Style = (Style)FindResource("MutedText"),
            Margin = new Thickness(0, 6, 0, 12)
        });

        var orderButton = new Button
        {
            Content = Loc.Instance["DirectStream_Plans_OrderCta"],
            Style = (Style)FindResource("BrandButton")
        };
        // The clicked button is passed along so OrderAsync can disable and re-enable exactly that
        // one.
        orderButton.Click += async (_, _) => await OrderAsync(plan.Plan, orderButton);
        stack.Children.Add(orderButton);

        card.Child = stack;
        return card;
    }

    private string FormatAmount(int amountMinor)
    {
        // The amount is in minor units, so 1250 becomes "12.50" followed by the currency code. The
        // output always has two decimals.
        var major = amountMinor / 100.0;
        return $"{major:0.00} {_plans?.Currency ?? "USD"}";
    }

    private async Task OrderAsync(string plan, Button orderButton)
    {
        if (_ordering)
        {
            return;
        }

        var email = EmailBox.Text.Trim();
        if (email.Length == 0)
        {
            ShowError(Loc.Instance["DirectStream_Plans_Email_Required"]);
            return;
        }
        // Only checks that both an "@" and a "." appear somewhere in the text.
        if (!email.Contains('@') || !email.Contains('.'))
        {
            ShowError(Loc.Instance["DirectStream_Plans_Email_Invalid"]);
            return;
        }

        _ordering = true;
        orderButton.IsEnabled = false;
        HideError();

        try
        {
            var checkout = await _container.Session.Api.DirectStreamCheckoutAsync(email, plan, _selectedGateway);

            try
            {
                // UseShellExecute is required for a URL to open in the default browser on .NET.
                Process.Start(new ProcessStartInfo(checkout.CheckoutUrl) { UseShellExecute = true });
            }
            catch
            {
                // The confirm window's polling still runs, and the user can
                // come back to it.
            }

            // The reference ties the confirm window's polling to this checkout.
            var confirm = new DirectStreamConfirmWindow(_container, checkout.Reference) { Owner = this };
            if (confirm.ShowDialog() == true)
            {
                // The confirm window has already saved the station. Closing with true lets the
                // login window close as well.
                DialogResult = true;
                Close();
            }
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Reset in finally, so the user can order again after the confirm window closes
            // without success or after an error.
            _ordering = false;
            orderButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorBorder.Visibility = Visibility.Collapsed;
}
