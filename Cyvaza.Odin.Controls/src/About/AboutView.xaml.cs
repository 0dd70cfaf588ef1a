using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Cyvaza.Odin.Controls.About
{
    /// <summary>
    /// Shows information about the application, such as versioning information.
    /// </summary>
    public partial class AboutView
    {
        /// <summary>
        /// Each key is used both to look the paragraph up in Resources and to find it again among
        /// the document blocks by Name, so the resource key and the paragraph's Name must match.
        /// </summary>
        private const String AutoRenewalParagraphKey = "AutoRenewalParagraph";
        private const String ManualRenewalParagraphKey = "ManualRenewalParagraph";
        private const String PermanentParagraphKey = "PermanentParagraph";
        private const String HasSerialParagraphKey = "HasSerialParagraph";
        private const String NoSerialParagraphKey = "NoSerialParagraph";
        private const String ActivationResultsParagraphKey = "ActivationResultsParagraph";
        private const String ActivationUnavailableParagraphKey = "ActivationUnavailableParagraph";
        private const String WaitingForResultsParagraphKey = "WaitingForResultsParagraph";

        /// <summary>
        /// Constructs a new <see cref="AboutView"/> instance.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();

            // These bind to the DataContext. Every value change runs the matching static handler
            // below, which rebuilds that part of the AboutNarrative document.
            SetBinding(EngagementProperty, "Engagement");
            SetBinding(HasSerialProperty, "HasSerial");
            SetBinding(HasActivationDetailsProperty, "HasActivationDetails");
            SetBinding(IsRefreshingProperty, "IsRefreshing");
            SetBinding(IsLicenseLoadingProperty, "IsLicenseLoading");
        }

        /// <summary>
        /// Indicates whether a serial number is present or not.
        /// Defaults to unspecified.
        /// </summary>
        public Boolean? HasSerial
        {
            get { return (Boolean?)GetValue(HasSerialProperty); }
            set { SetValue(HasSerialProperty, value); }
        }

        /// <summary>
        /// Indicates whether activation details are available or not.
        /// Defaults to unspecified.
        /// </summary>
        public Boolean? HasActivationDetails
        {
            get { return (Boolean?)GetValue(HasActivationDetailsProperty); }
            set { SetValue(HasActivationDetailsProperty, value); }
        }

        /// <summary>
        /// Indicates whether the license is loading.
        /// </summary>
        public Boolean IsLicenseLoading
        {
            get { return (Boolean)GetValue(IsLicenseLoadingProperty); }
            set { SetValue(IsLicenseLoadingProperty, value); }
        }

        /// <summary>
        /// Indicates whether the activation details are being refreshed.
        /// </summary>
        public Boolean IsRefreshing
        {
            get { return (Boolean)GetValue(IsRefreshingProperty); }
            set { SetValue(IsRefreshingProperty, value); }
        }

        /// <summary>
        /// The engagement policy of the license.
        /// Defaults to unspecified.
        /// </summary>
        public EngagementType? Engagement
        {
            get { return (EngagementType?)GetValue(EngagementProperty); }
            set { SetValue(EngagementProperty, value); }
        }

        #region Dependency Properties

        /// <summary>
        /// The underlying <see cref="DependencyProperty" /> for the <see cref="Engagement" />
        /// property.
        /// </summary>
        public static readonly DependencyProperty EngagementProperty =
            DependencyProperty.Register("Engagement", typeof(EngagementType?), typeof(AboutView),
                                        new PropertyMetadata(default(EngagementType?), handleEngagementChanged));

        /// <summary>
        /// The underlying <see cref="DependencyProperty" /> for the <see cref="HasActivationDetails" />
        /// property.
        /// </summary>
        public static readonly DependencyProperty HasActivationDetailsProperty =
            DependencyProperty.Register("HasActivationDetails", typeof(Boolean?), typeof(AboutView),
                                        new PropertyMetadata(default(Boolean?), handleHasActivationDetailsChanged));

        /// <summary>
        /// The underlying <see cref="DependencyProperty" /> for the <see cref="IsRefreshing" />
        /// property.
        /// </summary>
        public static readonly DependencyProperty IsRefreshingProperty =
            DependencyProperty.Register("IsRefreshing", typeof(Boolean), typeof(AboutView),
                                        new PropertyMetadata(false, handleIsRefreshingChanged));

        /// <summary>
        /// The underlying <see cref="DependencyProperty" /> for the <see cref="HasSerial" />
        /// property.
        /// </summary>
        public static readonly DependencyProperty HasSerialProperty =
            DependencyProperty.Register("HasSerial", typeof(Boolean?), typeof(AboutView),
                                        new PropertyMetadata(default(Boolean?), handleHasSerialChanged));

        /// <summary>
        /// The underlying <see cref="DependencyProperty" /> for the <see cref="IsLicenseLoading" />
        /// property.
        /// </summary>
        public static readonly DependencyProperty IsLicenseLoadingProperty =
            DependencyProperty.Register("IsLicenseLoading", typeof(Boolean), typeof(AboutView),
                                        new PropertyMetadata(false, handleIsLoadingChanged));

        private static void handleHasSerialChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AboutView av = (AboutView)d;
            FlowDocument doc = av.AboutNarrative;
            Boolean? hasSerial = (Boolean?)e.NewValue;

            BlockCollection blocks = doc.Blocks;

            // Removing the serial paragraph block...
            Block serialParagraphBlock = blocks.FirstOrDefault(b => b.Name == HasSerialParagraphKey || b.Name == NoSerialParagraphKey);
            if (serialParagraphBlock != null)
            {
                // The paragraphs come from Resources as single shared instances, and a WPF Block
                // can belong to only one document at a time. The old paragraph must be removed
                // before either one is inserted again.
                blocks.Remove(serialParagraphBlock);
            }

            // Bail before inserting a new block if we don't yet have a value...
            if (hasSerial == null)
            {
                // A null value means the state is not known yet, so the section stays empty rather
                // than showing either paragraph.
                return;
            }

            // Inserting the new serial block...
            Paragraph serialParagraph = hasSerial.Value
                                            ? (Paragraph)av.Resources[HasSerialParagraphKey]
                                            : (Paragraph)av.Resources[NoSerialParagraphKey];

            // The serial paragraph always goes after the second block, so the narrative must
            // already hold at least two blocks or ElementAt throws. This leaves the serial
            // paragraph at index 2.
            blocks.InsertAfter(blocks.ElementAt(1), serialParagraph);
        }

        private static void handleHasActivationDetailsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AboutView av = (AboutView) d;
            FlowDocument doc = av.AboutNarrative;
            BlockCollection blocks = doc.Blocks;

            // Removing the activation paragraph block...
            removeActivationBlock(blocks);

            Boolean? hasDetails = (Boolean?) e.NewValue;

            // Bail before inserting a new block if we don't yet have a value...
            if (hasDetails == null)
            {
                // A null value leaves the activation section empty until the details state is
                // known.
                return;
            }

            // Inserting the new activation result block...
            Paragraph refreshParagraph = hasDetails.Value
                                             ? (Paragraph) av.Resources[ActivationResultsParagraphKey]
                                             : (Paragraph) av.Resources[ActivationUnavailableParagraphKey];

             // With more than three blocks the activation paragraph goes after index 2, which is
             // after the serial paragraph when one is present; otherwise it goes after index 1.
             // For example, with four blocks (two fixed, serial, engagement) it lands between
             // serial and engagement.
             Block paragraphBlock = blocks.Count > 3 ? blocks.ElementAt(2) : blocks.ElementAt(1);
            
            blocks.InsertAfter(paragraphBlock, refreshParagraph);
        }

        private static void handleIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Boolean isLoading = (Boolean)e.NewValue;
            // Turning loading on changes nothing. The waiting paragraph is only removed once
            // loading reports false, and once removed it is never added back by this class.
            if(isLoading == true)
            {
                return;
            }

            AboutView av = (AboutView)d;
            FlowDocument doc = av.AboutNarrative;
            BlockCollection blocks = doc.Blocks;

            // This block is looked up by a literal name, because no key constant exists for it.
            Block waitingForLicenseLoadBlock =
                blocks.FirstOrDefault(b => b.Name == "WaitingForLicenseLoadParagraph");

            if (waitingForLicenseLoadBlock != null)
            {
                blocks.Remove(waitingForLicenseLoadBlock);
            }
        }

        private static void handleIsRefreshingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AboutView av = (AboutView) d;
            FlowDocument doc = av.AboutNarrative;
            BlockCollection blocks = doc.Blocks;

            // Removing the activation paragraph block...
            removeActivationBlock(blocks);

            Boolean isRefreshing = (Boolean) e.NewValue;

            // This uses the same placement rule as the activation handler. It is computed after
            // the removal so that the old activation block is not counted.
            Block paragraphBlock = blocks.Count > 3 ? blocks.ElementAt(2) : blocks.ElementAt(1);
            
            // Inserting the new refresh block...
            if (isRefreshing)
            {
                // If we're refreshing, we're waiting...
                Paragraph refreshParagraph = (Paragraph) av.Resources[WaitingForResultsParagraphKey];
                blocks.InsertAfter(paragraphBlock, refreshParagraph);
            }
            else if (av.HasActivationDetails == false)
            {
                // If the details are unavailable, we did the operation, and no information was gathered...
                Paragraph unavailableParagraph = (Paragraph) av.Resources[ActivationUnavailableParagraphKey];
                blocks.InsertAfter(paragraphBlock, unavailableParagraph);
            }
            else if (av.HasActivationDetails == true)
            {
                // If we have details, we have results...
                Paragraph resultsParagraph = (Paragraph) av.Resources[ActivationResultsParagraphKey];
                blocks.InsertAfter(paragraphBlock, resultsParagraph);
            }
        }

        /// <summary>
        /// Only the first match is removed. That is enough because every insertion of these three
        /// paragraphs comes right after this call.
        /// </summary>
        private static void removeActivationBlock(ICollection<Block> blocks)
        {
            // Removing the activation paragraph block...
            Block activationParagraphBlock = blocks.FirstOrDefault(b => b.Name == ActivationResultsParagraphKey
                || b.Name == ActivationUnavailableParagraphKey
                || b.Name == WaitingForResultsParagraphKey
                );
                
            if (activationParagraphBlock != null)
            {
                blocks.Remove(activationParagraphBlock);
            }
        }

        /// <summary>
        /// Handles changes to the <see cref="Engagement"/> property.
        /// </summary>
        /// <param name="d">The view containing the property that's changing.</param>
        /// <param name="e">The details about the dependency property change.</param>
        private static void handleEngagementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AboutView av = (AboutView)d;
            FlowDocument doc = av.AboutNarrative;
            EngagementType? engagementType = (EngagementType?)e.NewValue;

            BlockCollection blocks = doc.Blocks;

            // Removing the engagement policy paragraph block...
            if (blocks.Any(b => b.Name == ManualRenewalParagraphKey || b.Name == AutoRenewalParagraphKey || b.Name == PermanentParagraphKey))
            {
                // This removes the last block rather than the named one. It relies on the
                // engagement paragraph being last, because it is always appended with Add.
                blocks.Remove(blocks.LastBlock);
            }

            // Bail before inserting a new block if we don't yet have a value...
            if (engagementType == null)
            {
                // A null engagement leaves the narrative without an engagement paragraph.
                return;
            }

            // Inserting the new engagement policy block...
            switch (engagementType.Value)
            {
                case EngagementType.Permanent:
                    blocks.Add((Paragraph) av.Resources[PermanentParagraphKey]);
                    break;
                case EngagementType.ManualRenew:
                    blocks.Add((Paragraph) av.Resources[ManualRenewalParagraphKey]);
                    break;
                case EngagementType.AutoRenew:
                    blocks.Add((Paragraph) av.Resources[AutoRenewalParagraphKey]);
                    break;
                default:
                    // This is reached only by values outside the three defined members, such as a
                    // cast integer.
                    throw new ArgumentOutOfRangeException();
            }
        }

        #endregion
    }
}
