/*
 * Keeps the group's photos as a list of items, each with a reference and, once taken, a thumbnail,
 * and rebuilds the container's cards from that list after every change. Validation counts only
 * items with an image against the required minimum, and GetValue gives the group name or that
 * count. SetValue, SetItemImage and DeleteItem each redraw, and the redraw is what tops up the
 * trailing blank item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using CalvoVia.Views;

namespace CalvoVia.Shared
{
    // A photo group on a dynamic screen: one card per photo of the group (ImageGroup) and a blank card to take the next
    // one, up to the editable's MaxNumericValue. A card's StyleId is "Tag+ImageRef", which DynamicPage's tap handler
    // splits to take a photo for a blank card or to remove the photo of a filled one.
    public class UIDSTaggedControl_PhotoGroup : UIDSTrackedControl
    {
        /// <summary>
        /// Must be set before the first redraw, since ShowItems uses it without a check.
        /// </summary>
        public FlexLayout photoContainer { get; set; } = null;
        public string ImageGroup { get; set; } = "";
        /// <summary>
        /// Shared by every card; while it is null, cards are drawn but tapping them does nothing.
        /// </summary>
        public TapGestureRecognizer tgrPhotoGroup { get; set; } = null;

        public List<Photogroup_photoitem> Items = new List<Photogroup_photoitem>();

        /// <summary>
        /// Blank items do not count, so three cards with one blank among them are two photos.
        /// </summary>
        private int PhotoCount => Items.Count(i => i.HasImage);

        public override bool CheckRequiredMet(ref int MetCounter, ref string alertTitle_, ref string alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
        {
            if (this.control.Required.GetValueOrDefault(false))
            {
                // The minimum comes from the first editable's MinNumericValue and is raised to at
                // least 1: unset or 0 gives 1, and 3 stays 3.
                int minPhotos = Math.Max(1, (this.control.Editables.Count > 0 ? this.control.Editables[0].MinNumericValue : null) ?? 1);
                if (PhotoCount < minPhotos)
                {
                    alertTitle_ = !String.IsNullOrEmpty(this.control.AlertTitle) ? this.control.AlertTitle : "Invalid";
                    alertText_ = !String.IsNullOrEmpty(this.control.AlertText) ? this.control.AlertText : (String.Format("At least {0} photo{1} required for {2}", minPhotos, (minPhotos == 1 ? " is" : "s are"), this.Tag));
                    return false;
                }

                // Only a required group that passes adds to MetCounter; an optional group returns
                // true without touching it.
                MetCounter++;
            }

            return true;
        }

        public override string GetValue(String specific_ = "")
        {
            // Keys are case-insensitive: empty or IMAGEGROUP gives the group name, COUNT the
            // number of photos, and any other key goes to the base class.
            if (String.IsNullOrEmpty(specific_) || specific_.ToUpper() == "IMAGEGROUP")
                return ImageGroup;
            else if (specific_.ToUpper() == "COUNT")
                return Convert.ToString(PhotoCount);
            else
                return base.GetValue(specific_);
        }

        public override bool SetValue(string value_, string specific_ = "")
        {
            // The value does not change Items; this call draws the cards, which on an empty group
            // adds the first blank item.
            this.ShowItems();

            return base.SetValue(value_, specific_);
        }

        public bool ItemHasImage(string imageRef_)
        {
            // Items added by ShowItems get fresh GUID references, and the first match is used.
            Photogroup_photoitem item = Items.FirstOrDefault(i => i.ImageRef == imageRef_);
            return item != null && item.HasImage;
        }

        public void SetItemImage(string imageRef_, Image thumbnail_)
        {
            Photogroup_photoitem item = Items.FirstOrDefault(i => i.ImageRef == imageRef_);
            // An unknown reference, such as one deleted in the meantime, is ignored with no
            // redraw.
            if (item == null)
                return;

            item.Thumbnail = thumbnail_;
            item.HasImage = true;
            // Once the blank item is filled, the redraw adds a new blank one if the maximum still
            // allows it.
            this.ShowItems();
        }

        public void DeleteItem(string imageRef_)
        {
            // Removes every item with that reference, blank or filled; the redraw then brings back
            // a blank item if none is left and there is room.
            Items.RemoveAll(i => i.ImageRef == imageRef_);
            this.ShowItems();
        }

        // one card per item, and a blank item at the end while the group may take more photos
        private void ShowItems()
        {
            // The maximum comes from the first editable; null, or 0 or less, means no limit.
            int? maxPhotos = this.control.Editables.Count > 0 ? this.control.Editables[0].MaxNumericValue : null;
            // A blank item is added only when none exists and the count is below the maximum: with
            // a maximum of 3 no blank card shows after the third photo, and deleting one brings it
            // back.
            if (!Items.Any(i => !i.HasImage) && (maxPhotos == null || maxPhotos <= 0 || PhotoCount < maxPhotos))
            {
                Items.Add(new Photogroup_photoitem() { ImageGroup = this.ImageGroup, ImageRef = Guid.NewGuid().ToString("N") });
            }

            // Cards are rebuilt from scratch rather than updated, so the order of Items is the
            // order on screen.
            this.photoContainer.Children.Clear();
            foreach (Photogroup_photoitem item in Items)
            {
                Dyn_PhotoGroupCard card = new Dyn_PhotoGroupCard();
                // A GUID in "N" format holds only hex digits, so the reference never adds a '+' of
                // its own to the StyleId.
                card.StyleId = this.Tag + "+" + item.ImageRef;
                if (item.HasImage)
                {
                    // A blank card keeps the card's own default image.
                    card.Dyn_PhotoGroupCard_Image.Source = item.Thumbnail.Source;
                }
                if (this.tgrPhotoGroup != null)
                {
                    card.GestureRecognizers.Add(this.tgrPhotoGroup);
                }
                this.photoContainer.Children.Add(card);
            }
        }
    }
}
