/*
 * Checks a barcode against the regular expression in code. A mask that is disabled or has an empty
 * pattern never matches. With groups set, the value taken is the named result group; otherwise it
 * is the whole match. Overloads return the value as an out string or in a TBarcodeMatch holding a
 * copy of the mask.
 */
using System.Text.RegularExpressions;

namespace SYREVIA.Core.Shared.Models.BarcodeMasks
{
	public class Mask
	{
		public string name;
		public string id;
		public bool groups;
		public bool enabled;

		public string code;

		public string samples;
		public string samplenotes;

		public Mask()
		{
		}

		public bool MatchesMask(string BarcodeMaskName_, string barcode_, out string OutValue_)
		{
			// Set here because && skips the inner call when the name differs, and the out value
			// must still be assigned.
			OutValue_ = "";
			return (this.name == BarcodeMaskName_) && MatchesMask(barcode_, out OutValue_);
		}


		public bool MatchesMask(string barcode_, out string OutValue_)
		{
			bool ret = false;
			OutValue_ = "";
			if (!this.enabled)
				return ret;
			if (string.IsNullOrEmpty(this.code))
				return ret;

			if (this.groups)
			{
				var reg = new Regex(this.code, RegexOptions.CultureInvariant);
				var match = reg.Match(barcode_);

				if (match.Success)
				{
					ret = true;
					// For example, pattern ^A(?<result>\d+)$ on A123 gives 123; a match with no
					// result group gives an empty value.
					OutValue_ = match.Groups["result"].Success ? match.Groups["result"].Value : "";
				}

			}
			else
			{
				var reg = new Regex(this.code, RegexOptions.CultureInvariant);


				var match = reg.Match(barcode_);

				if (match.Success)
				{
					ret = true;
					// Match is not anchored, so a pattern without anchors may match part of a
					// longer barcode.
					OutValue_ = match.Value;
				}

			}
			return ret;
		}

		public TBarcodeMatch MatchesMask(string type_, string barcode_)
		{
			// Stays null when the mask is disabled, has no pattern or does not match.
			TBarcodeMatch ret = null;
			if (!this.enabled)
				return ret;
			if (string.IsNullOrEmpty(this.code))
				return ret;

			if (this.groups)
			{
				var reg = new Regex(this.code, RegexOptions.CultureInvariant);
				var match = reg.Match(barcode_);
				if (match.Success)
				{
					ret = new TBarcodeMatch(this.DeepCopy(), match, type_, (match.Groups["result"].Success ? match.Groups["result"].Value : ""));
				}
			}
			else
			{
				var reg = new Regex(this.code, RegexOptions.CultureInvariant);


				var match = reg.Match(barcode_);

				if (match.Success)
				{
					ret = new TBarcodeMatch(this.DeepCopy(), match, type_, match.Value);

				} 

			}
			return ret;
		}

		private Mask DeepCopy()
		{
			Mask ret = new Mask()
			{
				id = this.id,
				name = this.name,
				groups = this.groups,
				enabled = this.enabled,

				code = this.code,

				samples = this.samples,
				samplenotes = this.samplenotes

			};
			return ret;
		}

	}
}
