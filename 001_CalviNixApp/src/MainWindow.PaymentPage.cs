/*
 * Builds a borderless, always-on-top offer window from a PersonalOffer and keeps it live until it
 * closes itself or the user closes it. The constructor fixes the expiry moment, builds the widget
 * tree once, renders the plan cards and starts a one-second timer. Every price shown on a card,
 * the buy button and the legal text comes from the offer's per-plan server prices, or else from
 * catalog prices capped per plan. Selecting a card rebuilds all cards, and each timer tick asks
 * OfferWindowPolicy whether the window should still be shown. Buying creates an invoice, opens the
 * payment link in the browser and polls for activation before it closes the window.
 */
namespace CalviNix.App
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Avalonia;
    using Avalonia.Collections;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Threading;
    using CalviNix.Core;

    /// <summary>
    /// Personal-discount offer window. A separate borderless dark window with
    /// a gold header banner, a plan selector, a countdown, and a gold buy
    /// button. Payment opens in the browser and activation is then polled.
    /// </summary>
    public sealed class OfferWindow : Window
    {
        private readonly AppServices _svc;
        private readonly PersonalOffer _offer;
        /// <summary>
        /// Optional callback awaited after a purchase completes. Any exception it throws is
        /// swallowed, so it cannot keep the window from closing.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task>? _onActivated;
        /// <summary>
        /// Queried on every timer tick so the auto-close policy can see the user's latest
        /// subscription; when absent, the policy receives null.
        /// </summary>
        private readonly Func<Subscription?>? _subscriptionProvider;
        private DispatcherTimer? _timer;
        private readonly DateTimeOffset _expires;
        /// <summary>
        /// Makes sure the auto-close analytics event is sent once, even if UpdateTimer runs again
        /// before the window is gone.
        /// </summary>
        private bool _autoClosed;

        /// <summary>
        /// These controls are assigned in BuildContent and BuildHero, which the constructor runs
        /// before anything reads them.
        /// </summary>
        private TextBlock _heroTimer = null!;
        private StackPanel _plansPanel = null!;
        private TextBlock _buyLabel = null!;
        private TextBlock _status = null!;
        private TextBlock _legal = null!;
        private Button _buyButton = null!;

        /// <summary>
        /// Starts on the monthly plan. If the offer's plan list leaves monthly out, no card shows
        /// as selected, yet the buy label and legal text still price the monthly plan.
        /// </summary>
        private string _selectedPlanId = SubscriptionCatalog.Monthly.Id;
        /// <summary>
        /// Guards OnBuy against a second click while an invoice or poll is still running; it is
        /// reset in OnBuy's finally block.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Plans the offer allows, kept in catalog order rather than in the order the offer lists
        /// them. Duplicate or unknown plan ids in the offer are dropped by the set lookup.
        /// </summary>
        private SubscriptionPlan[] Plans
        {
            get
            {
                var planPrices = _offer.PlanPrices;
                if (planPrices is { Count: > 0 })
                {
                    var allowed = planPrices.Select(p => p.Plan).ToHashSet(StringComparer.Ordinal);
                    var fromOffer = SubscriptionCatalog.All.Where(p => allowed.Contains(p.Id)).ToArray();
                    // If none of the offer's plan ids match the catalog, this falls through to the
                    // default three plans instead of rendering an empty list.
                    if (fromOffer.Length > 0)
                    {
                        return fromOffer;
                    }
                }

                return new[]
                {
                    SubscriptionCatalog.Weekly,
                    SubscriptionCatalog.Monthly,
                    SubscriptionCatalog.ThreeMonths,
                };
            }
        }

        public OfferWindow(
            AppServices svc,
            PersonalOffer offer,
            Func<System.Threading.Tasks.Task>? onActivated = null,
            Func<Subscription?>? subscriptionProvider = null)
        {
            _svc = svc;
            _offer = offer;
            _onActivated = onActivated;
            _subscriptionProvider = subscriptionProvider;
            // An absolute expiry wins when it is positive; otherwise the relative seconds are
            // counted from now. For example, ExpiresAtMs = 0 with RemainingSeconds = 90 expires 90
            // s after construction, and a negative RemainingSeconds expires immediately.
            _expires = offer.ExpiresAtMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(offer.ExpiresAtMs)
                : DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, offer.RemainingSeconds));

            this.SystemDecorations = SystemDecorations.None;
            this.Topmost = true;
            this.ShowInTaskbar = false;
            this.CanResize = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.Background = Brushes.Transparent;

            // Order matters: RenderPlans and StartTimer write into controls that only exist once
            // BuildContent has run.
            this.Content = this.BuildContent();
            this.RenderPlans();
            this.StartTimer();
        }

        /// <summary>
        /// Builds a solid brush from a hex colour string; Color.Parse throws on a malformed string.
        /// </summary>
        private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

        /// <summary>
        /// Returns a new gradient brush on each call, so the hero and each badge get their own
        /// instance.
        /// </summary>
        private static LinearGradientBrush Gold()
        {
            return new LinearGradientBrush
            {
                StartPoint = RelativePoint.TopLeft,
                EndPoint = RelativePoint.BottomRight,
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.Parse("#FFB800"), 0),
                    new GradientStop(Color.Parse("#FF9500"), 0.55),
                    new GradientStop(Color.Parse("#FFE866"), 1),
                },
            };
        }

        private Control BuildContent()
        {
            var titleBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            // The logo is optional: if the asset cannot be opened or decoded, the title bar keeps
            // only the text.
            try
            {
                var uri = new Uri("avares://CalviNix.App/Assets/applogo.png");
                var logo = new Bitmap(Avalonia.Platform.AssetLoader.Open(uri));
                titleBar.Children.Add(new Image
                {
                    Source = logo,
                    Width = 26,
                    Height = 26,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            catch
            {
                // Branding asset unavailable — render the text-only title bar.
            }
            titleBar.Children.Add(new TextBlock
            {
                Text = "CalviNix",
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 17,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // With no system decorations, this button is the only close control the window itself
            // offers.
            var close = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock { Text = "✕", Foreground = B("#8CFFFFFF"), FontSize = 16 },
            };
            close.Click += this.OnCloseClick;

            // The star column takes the remaining width, which pushes the close button to the
            // right edge.
            var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(titleBar, 0);
            Grid.SetColumn(close, 1);
            titleGrid.Children.Add(titleBar);
            titleGrid.Children.Add(close);

            var hero = this.BuildHero();
            var benefits = this.BuildBenefits();
            var chooseHint = new TextBlock
            {
                Text = "Выбери тариф — скидка уже применена",
                Foreground = B("#9A93A8"),
                FontSize = 13,
            };

            // Filled and refilled by RenderPlans, never here.
            this._plansPanel = new StackPanel { Spacing = 0 };

            // Hidden until OnBuy writes a progress or error message into it.
            this._status = new TextBlock { Foreground = B("#FF9500"), FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap };

            this._buyLabel = new TextBlock { Text = "Купить" };
            this._buyButton = new Button
            {
                Content = this._buyLabel,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            this._buyButton.Classes.Add("brand");
            this._buyButton.Click += this.OnBuy;

            this._legal = new TextBlock { Foreground = B("#736C82"), FontSize = 11, TextWrapping = TextWrapping.Wrap };

            var right = new StackPanel
            {
                Width = 460,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Top,
            };
            right.Children.Add(chooseHint);
            right.Children.Add(this._plansPanel);
            right.Children.Add(this._status);
            right.Children.Add(this._buyButton);
            right.Children.Add(this._legal);

            // The fixed 28-pixel middle column is only a gap between the benefits column and the
            // purchase column.
            var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,28,Auto") };
            Grid.SetColumn(benefits, 0);
            Grid.SetColumn(right, 2);
            columns.Children.Add(benefits);
            columns.Children.Add(right);

            var content = new StackPanel { Spacing = 18 };
            content.Children.Add(titleGrid);
            content.Children.Add(hero);
            content.Children.Add(columns);

            return new Border
            {
                Background = B("#0B0912"),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(24),
                BorderBrush = B("#1AFFFFFF"),
                BorderThickness = new Thickness(1),
                Child = content,
            };
        }

        private Control BuildHero()
        {
            var banner = new TextBlock
            {
                Text = "Персональная скидка — только для тебя",
                Foreground = B("#B31A1206"),
                FontWeight = FontWeight.Bold,
                FontSize = 14,
            };

            // Shows the offer's headline percent as it is, even though each plan card may show a
            // smaller, capped percent.
            var big = new TextBlock
            {
                Text = $"−{this._offer.DiscountPercent}%",
                Foreground = B("#1A1206"),
                FontWeight = FontWeight.Black,
                FontSize = 46,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            var small = new TextBlock
            {
                Text = "на первый период",
                Foreground = B("#CC1A1206"),
                FontWeight = FontWeight.Medium,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 8),
            };
            var discountRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { big, small },
            };

            var heroLeft = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { banner, discountRow },
            };

            var timerLabel = new TextBlock
            {
                Text = "До конца акции",
                Foreground = B("#B3FFE9A8"),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Text is set by UpdateTimer on the first call from StartTimer and then once per
            // second.
            this._heroTimer = new TextBlock
            {
                Foreground = B("#FFE866"),
                FontWeight = FontWeight.Bold,
                FontSize = 22,
                FontFamily = new FontFamily("Consolas"),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var timerBox = new Border
            {
                Background = B("#59000000"),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 10),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel { Spacing = 2, Children = { timerLabel, this._heroTimer } },
            };

            var heroGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(heroLeft, 0);
            Grid.SetColumn(timerBox, 1);
            heroGrid.Children.Add(heroLeft);
            heroGrid.Children.Add(timerBox);

            return new Border
            {
                Background = Gold(),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(24, 18),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = heroGrid,
            };
        }

        private Control BuildBenefits()
        {
            var heading = new TextBlock
            {
                Text = "Что входит в Премиум",
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 20,
                TextWrapping = TextWrapping.Wrap,
            };

            var list = new StackPanel { Spacing = 0 };
            // One row per catalog benefit. Titles and bodies are localization keys resolved
            // through Loc.T, and icons come from MainWindow.BenefitIcon.
            foreach (var benefit in SubscriptionCatalog.Benefits)
            {
                var iconWrap = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = B("#29FFB800"),
                };
                iconWrap.Child = new PathIcon
                {
                    Data = MainWindow.BenefitIcon(benefit.IconKey),
                    Width = 14,
                    Height = 14,
                    Foreground = B("#FFB800"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var lines = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
                lines.Children.Add(new TextBlock
                {
                    Text = Core.Localization.Loc.T(benefit.TitleKey),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                });
                lines.Children.Add(new TextBlock
                {
                    Text = Core.Localization.Loc.T(benefit.BodyKey),
                    FontSize = 11,
                    Foreground = B("#8C849C"),
                    TextWrapping = TextWrapping.Wrap,
                });

                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Margin = new Thickness(0, 0, 0, 7),
                };
                Grid.SetColumn(iconWrap, 0);
                Grid.SetColumn(lines, 1);
                row.Children.Add(iconWrap);
                row.Children.Add(lines);

                list.Children.Add(row);
            }

            return new StackPanel
            {
                Width = 340,
                Spacing = 14,
                VerticalAlignment = VerticalAlignment.Top,
                Children = { heading, list },
            };
        }

        /// <summary>
        /// Produces a clickable underlined link that sits inside a text run. The URL itself is
        /// looked up through a localization key, so each language can point to its own page.
        /// </summary>
        private Avalonia.Controls.Documents.Inline LinkInline(string text, string urlLocKey)
        {
            var link = new TextBlock
            {
                Text = text,
                Foreground = B("#FFB800"),
                FontSize = 11,
                Cursor = new Cursor(StandardCursorType.Hand),
                TextDecorations = TextDecorations.Underline,
            };
            // The handler is async void, so every failure, including a malformed localized URL, is
            // caught inside it to keep it from escaping to the dispatcher.
            link.PointerPressed += async (_, _) =>
            {
                try
                {
                    var top = TopLevel.GetTopLevel(this);
                    if (top is not null)
                    {
                        await top.Launcher.LaunchUriAsync(new Uri(Core.Localization.Loc.T(urlLocKey)));
                    }
                }
                catch
                {
                    // Opening a browser can fail on headless systems — no-op.
                }
            };
            var inline = new Avalonia.Controls.Documents.InlineUIContainer(link);
            // Aligns the embedded link with the bottom of the surrounding text so it sits on the
            // same line as the plain runs.
            inline.BaselineAlignment = Avalonia.Media.BaselineAlignment.TextBottom;
            return inline;
        }

        /// <summary>
        /// Prefers the server's per-plan price row, but only when its base price is positive; a
        /// missing row or a zero base price falls back to the local calculation using the offer's
        /// headline percent.
        /// </summary>
        private (int Base, int Discounted, int Percent) PriceForPlanFromServer(string planId)
        {
            if (this._offer.PlanPrices is { } prices)
            {
                var pp = prices.FirstOrDefault(p => p.Plan == planId);
                if (pp is not null && pp.BaseRub > 0)
                {
                    return (pp.BaseRub, pp.DiscountedRub, pp.DiscountPercent);
                }
            }

            return PriceForPlan(this._offer.DiscountPercent, planId);
        }

        /// <summary>
        /// Local pricing: an unknown plan id falls back to monthly, and the percent is clamped
        /// between 0 and the plan's promo cap. For example, offerPercent = -10 becomes 0, and a 70
        /// % offer on a plan capped at 50 gives 50. The returned Percent is the clamped value, not
        /// the requested one.
        /// </summary>
        public static (int Base, int Discounted, int Percent) PriceForPlan(int offerPercent, string planId)
        {
            var plan = SubscriptionCatalog.ById(planId) ?? SubscriptionCatalog.Monthly;
            var allowed = Math.Min(Math.Max(0, offerPercent), SubscriptionCatalog.MaxPromoDiscountForPlan(plan.Id));
            var discounted = SubscriptionCatalog.DiscountedRub(plan.PriceRub, allowed);
            return (plan.PriceRub, discounted, allowed);
        }

        /// <summary>
        /// The three accessors below each redo the whole price lookup and return one part of it.
        /// </summary>
        private int PctFor(string planId) => this.PriceForPlanFromServer(planId).Percent;

        private int DiscountedFor(string planId) => this.PriceForPlanFromServer(planId).Discounted;

        private int BaseFor(string planId) => this.PriceForPlanFromServer(planId).Base;

        /// <summary>
        /// Rebuilds every card from scratch so selection styling is applied simply by building
        /// again, then updates the buy label and legal text for the selected plan.
        /// </summary>
        private void RenderPlans()
        {
            this._plansPanel.Children.Clear();
            foreach (var plan in this.Plans)
            {
                this._plansPanel.Children.Add(this.BuildCard(plan));
            }

            // The buy price uses DiscountedFor, so a server-supplied discounted price is shown as
            // is when one exists.
            this._buyLabel.Text = $"Купить за {SubscriptionCatalog.Rub(this.DiscountedFor(this._selectedPlanId))}";
            this.UpdateLegal();
        }

        /// <summary>
        /// Rebuilds the whole inline collection on each call, because the price sentence depends on
        /// the selected plan.
        /// </summary>
        private void UpdateLegal()
        {
            var inlines = new Avalonia.Controls.Documents.InlineCollection();
            inlines.Add(new Avalonia.Controls.Documents.Run("Активируя подписку, вы соглашаетесь с "));
            inlines.Add(this.LinkInline("лицензионным соглашением", "legal.url.license"));
            inlines.Add(new Avalonia.Controls.Documents.Run(" и "));
            inlines.Add(this.LinkInline("политикой конфиденциальности", "legal.url.privacy"));
            inlines.Add(new Avalonia.Controls.Documents.Run(". "));
            // An unknown selected id is treated as the monthly plan, matching the fallback in
            // PriceForPlan.
            var selected = SubscriptionCatalog.ById(this._selectedPlanId) ?? SubscriptionCatalog.Monthly;
            var pct = this.PctFor(selected.Id);
            // The first-period price sentence appears only when a discount applies. Its figure is
            // recomputed from the catalog price and the percent, not taken from the server's
            // discounted price.
            if (pct > 0)
            {
                var discounted = SubscriptionCatalog.DiscountedRub(selected.PriceRub, pct);
                inlines.Add(new Avalonia.Controls.Documents.Run(
                    $"Стоимость подписки {SubscriptionCatalog.Rub(discounted)} за первый период, далее продление за {SubscriptionCatalog.Rub(selected.PriceRub)}. "));
            }

            inlines.Add(new Avalonia.Controls.Documents.Run(
                "Подписка продлевается автоматически. Лимиты обнуляются каждые сутки и каждый месяц от даты покупки. Отменить можно в любой момент."));
            this._legal.Inlines = inlines;
        }

        /// <summary>
        /// One selectable plan row. The card's Tag holds the plan id, which OnSelectPlan reads
        /// back.
        /// </summary>
        private Control BuildCard(SubscriptionPlan plan)
        {
            var pct = this.PctFor(plan.Id);
            // A null crossed-out price means no struck-through label is added.
            var struck = SubscriptionCatalog.CrossedOutRub(plan);
            var discounted = SubscriptionCatalog.DiscountedRub(plan.PriceRub, pct);
            // The weekly figure applies the same percent to the plan's per-week price, so it lines
            // up with the discounted total.
            var perWeek = SubscriptionCatalog.DiscountedRub(SubscriptionCatalog.PricePerWeekRub(plan), pct);
            var savedVsWeekly = SubscriptionCatalog.DiscountVsWeekly(plan, discounted);
            var struckLabel = struck is { } s ? SubscriptionCatalog.Rub(s) : null;
            var isSelected = plan.Id == this._selectedPlanId;

            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = B("#FFB800"),
                IsVisible = isSelected,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var radio = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 2, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                BorderThickness = new Thickness(1.6),
                BorderBrush = isSelected ? B("#FFB800") : new SolidColorBrush(Colors.White, 0.3),
                Child = dot,
            };

            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            nameRow.Children.Add(new TextBlock
            {
                Text = plan.Title,
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The green savings badge appears only when the plan beats the weekly price; a zero or
            // negative saving shows nothing.
            if (savedVsWeekly > 0)
            {
                nameRow.Children.Add(new Border
                {
                    Background = B("#2E34C759"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = $"−{savedVsWeekly}%",
                        Foreground = B("#34C759"),
                        FontSize = 10,
                        FontWeight = FontWeight.Bold,
                    },
                });
            }

            var priceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            if (struckLabel is not null)
            {
                priceRow.Children.Add(new TextBlock
                {
                    Text = struckLabel,
                    Foreground = B("#736C82"),
                    FontSize = 11,
                    TextDecorations = TextDecorations.Strikethrough,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }

            priceRow.Children.Add(new TextBlock
            {
                Text = SubscriptionCatalog.Rub(discounted),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            });

            var left = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Children = { nameRow, priceRow } };

            var right = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            right.Children.Add(new TextBlock
            {
                Text = SubscriptionCatalog.Rub(perWeek) + "/нед",
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
            });
            // Only plans with a non-empty badge text get the gold badge.
            if (!string.IsNullOrEmpty(plan.Badge))
            {
                right.Children.Add(new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Background = Gold(),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(7, 2),
                    Child = new TextBlock
                    {
                        Text = plan.Badge!,
                        Foreground = B("#1A1206"),
                        FontSize = 9,
                        FontWeight = FontWeight.Bold,
                    },
                });
            }

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            Grid.SetColumn(radio, 0);
            Grid.SetColumn(left, 1);
            Grid.SetColumn(right, 2);
            row.Children.Add(radio);
            row.Children.Add(left);
            row.Children.Add(right);

            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(11, 8),
                BorderThickness = new Thickness(1),
                BorderBrush = isSelected ? new SolidColorBrush(Color.Parse("#FFB800"), 0.5) : new SolidColorBrush(Colors.White, 0.1),
                Background = isSelected ? new SolidColorBrush(Color.Parse("#FFB800"), 0.1) : new SolidColorBrush(Colors.White, 0.04),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = plan.Id,
                Child = row,
            };
            // The whole card, not only the radio circle, selects the plan.
            card.PointerPressed += this.OnSelectPlan;
            return card;
        }

        private void OnSelectPlan(object? sender, PointerPressedEventArgs e)
        {
            // Clicking the already selected plan does nothing: no rebuild and no analytics event.
            if (sender is Border b && b.Tag is string id && id != this._selectedPlanId)
            {
                this._selectedPlanId = id;
                this.RenderPlans();
                this._svc.Analytics.Track("offer_window_plan_selected", new Dictionary<string, object?>
                {
                    ["plan"] = id,
                    ["discount"] = this._offer.DiscountPercent,
                });
            }
        }

        /// <summary>
        /// Runs one update right away so the countdown shows before the first one-second tick.
        /// </summary>
        private void StartTimer()
        {
            this.UpdateTimer();
            this._timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            this._timer.Tick += (_, _) => this.UpdateTimer();
            this._timer.Start();
        }

        private void UpdateTimer()
        {
            var now = DateTimeOffset.UtcNow;
            // Counted down from the fixed expiry and clamped at zero. The display does not wrap at
            // a day: 3725 s shows as 01:02:05 and 90000 s as 25:00:00.
            var remaining = (int)Math.Max(0, (this._expires - now).TotalSeconds);
            this._heroTimer.Text = $"сгорает через {remaining / 3600:D2}:{(remaining % 3600) / 60:D2}:{remaining % 60:D2}";

            var latest = this._subscriptionProvider?.Invoke();
            // The policy receives the offer, the latest subscription and the current time each
            // tick, so the window can close on expiry or when the subscription state changes.
            if (OfferWindowPolicy.ShouldDisplay(this._offer, latest, now))
            {
                return;
            }

            // Null-conditional because the first call, made from StartTimer, runs before the timer
            // has been created.
            this._timer?.Stop();
            if (!this._autoClosed)
            {
                this._autoClosed = true;
                this._svc.Analytics.Track("offer_window_auto_closed", new Dictionary<string, object?>
                {
                    ["reason"] = OfferWindowPolicy.AutoCloseReason(this._offer, latest, now),
                    ["discount"] = this._offer.DiscountPercent,
                });
            }

            this.Close();
        }

        /// <summary>
        /// The async void handler catches everything itself. The plan id is captured before any
        /// await, so choosing another card during the purchase cannot change what is bought or
        /// polled.
        /// </summary>
        private async void OnBuy(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (this._busy)
            {
                return;
            }

            this._busy = true;
            this._buyButton.IsEnabled = false;
            this._status.IsVisible = true;
            this._status.Text = "Создаём подписку…";
            var planId = this._selectedPlanId;
            try
            {
                var token = this._svc.Tokens.GetToken();
                // With no token the method returns early; the finally block still re-enables the
                // button, leaving the sign-in message visible.
                if (string.IsNullOrEmpty(token))
                {
                    this._status.Text = "Сначала войдите в аккаунт";
                    return;
                }

                this._svc.Analytics.Track("offer_window_purchase_clicked", new Dictionary<string, object?>
                {
                    ["plan"] = planId,
                    ["discount"] = this._offer.DiscountPercent,
                });
                var invoice = await this._svc.Subscriptions.CreateAsync(
                    token,
                    planId,
                    autoRenew: true);
                var paymentUrl = invoice.PaymentUrl;

                // A non-empty payment URL means payment must happen in the browser first.
                // Otherwise the code takes the invoice as already settled and goes straight to the
                // activation callback.
                if (paymentUrl is { Length: > 0 })
                {
                    this._status.Text = "Ожидаем оплату… Завершите оплату в браузере.";
                    this._svc.Analytics.Track("subscription_yookassa_opened", new Dictionary<string, object?> { ["plan"] = planId });
                    // Drops always-on-top so the browser opened next is not hidden behind this
                    // window.
                    this.Topmost = false;

                    var top = TopLevel.GetTopLevel(this);
                    if (top is not null)
                    {
                        await top.Launcher.LaunchUriAsync(new Uri(paymentUrl));
                    }

                    // Waits up to five minutes, checking every three seconds. A null result means
                    // no activation was seen in that time.
                    var active = await this._svc.Subscriptions.PollActivationAsync(
                        token,
                        planId,
                        TimeSpan.FromMinutes(5),
                        TimeSpan.FromSeconds(3));

                    if (active is not null)
                    {
                        if (this._onActivated is not null)
                        {
                            try { await this._onActivated(); } catch { /* best-effort */ }
                        }
                        // The window closes only on confirmed activation; otherwise it stays open
                        // with a message so the user can try again.
                        this.Close();
                    }
                    else
                    {
                        this._status.Text = "Оплата не подтвердилась. Если вы оплатили — обновите профиль позже.";
                    }

                    return;
                }

                if (this._onActivated is not null)
                {
                    try { await this._onActivated(); } catch { /* best-effort */ }
                }
                this.Close();
            }
            catch (Exception ex)
            {
                // Errors from invoice creation, the browser launch or polling all end here with
                // the exception message shown to the user.
                this._status.Text = "Ошибка покупки: " + ex.Message;
            }
            finally
            {
                // Runs on every exit path, including the early sign-in return and after Close, so
                // the button never stays disabled.
                this._busy = false;
                this._buyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Records that the user dismissed the window on their own, which is separate from the
        /// policy-driven auto close.
        /// </summary>
        private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            this._svc.Analytics.Track("offer_window_closed", new Dictionary<string, object?>());
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the countdown so no further ticks run policy checks or call Close on an
            // already closed window.
            this._timer?.Stop();
            this._timer = null;
            base.OnClosed(e);
        }
    }
}
