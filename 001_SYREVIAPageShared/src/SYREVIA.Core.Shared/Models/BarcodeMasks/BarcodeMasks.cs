/*
 * Holds named barcode types, each with its own list of masks, and finds the first mask a scanned
 * barcode matches. FindMatch walks the types in list order and each type's masks in order, and
 * stops at the first non-null TBarcodeMatch that Mask.MatchesMask returns. HasMatch only tests
 * that result for null. The overload taking type names also skips masks that are not enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SYREVIA.Core.Shared.Models.BarcodeMasks
{
	public class BarcodeMasks
	{
		public string version { get; set; }
		public List<Type> types;
		public BarcodeMasks()
		{
			this.types = new List<Type>();
			this.version = "0";
		}
		/// <summary>
		/// Linear search that returns the first type whose name equals type_ exactly, or null when
		/// none does.
		/// </summary>
		public Type ForType(string type_)
		{
			Type ret = null;
			int i = 0;
			while ((ret == null) && (i < this.types.Count))
			{
				if (this.types[i].name == type_)
				{
					ret = this.types[i];
				}
				else
				{
					i++;
				}
			}
			return ret;
		}

		public bool HasMatch(string barcode_)
		{
			bool ret = false;
			if (FindMatch(barcode_) != null)
				ret = true;
			return ret;
		}

		public bool HasMatch(string[] types_, string barcode_)
		{
			bool ret = false;
			if (FindMatch(types_, barcode_) != null)
				ret = true;
			return ret;
		}

		/// <summary>
		/// Unlike the overload that takes type names, this one tries every mask, including those
		/// that are not enabled.
		/// </summary>
		public TBarcodeMatch FindMatch(string barcode_)
		{
			TBarcodeMatch ret = null;
			for (var i = 0; (ret == null && i < this.types.Count); i++)
			{
				var type = this.types[i];
				for (var j = 0; (ret == null && j < type.masks.Count); j++)
				{
					ret = type.masks[j].MatchesMask(type.name, barcode_);
				}
			}
			return ret;
		}
		public TBarcodeMatch FindMatch(string[] types_, string barcode_)
		{
			TBarcodeMatch ret = null;
			// Requested names are tried in the order given, so with ["A","B"] a match under A wins
			// even when a mask of B would also match.
			for (var i = 0; (ret == null && i < types_.Length); i++)
			{
				var type_ = types_[i];
				for (var j = 0; (ret == null && j < this.types.Count); j++)
				{
					var type = this.types[j];
					// An empty entry matches every type, so [""] searches all enabled masks of all
					// types.
					if ((type_ == "") || (type.name == type_))
					{
						for (var k = 0; (ret == null && k < type.masks.Count); k++)
						{
							if (type.masks[k].enabled)
							{
								ret = type.masks[k].MatchesMask(type.name, barcode_);
							}
						}
					}
				}
			}
			return ret;
		}
	}

	/// <summary>
	/// Result of a successful mask match: the type name, the mask and Match that hit, and the value
	/// taken from the barcode.
	/// </summary>
	public class TBarcodeMatch
	{
		public string Type = "";
		public Mask Mask;
		public Match Match;
		public string Value = "";

		public TBarcodeMatch()
		{
		}
		public TBarcodeMatch(Mask Mask_, Match Match_, string Type_, string Value_)
		{
			this.Mask = Mask_;
			this.Match = Match_;
			this.Type = Type_;
			this.Value = Value_;
		}
	}

}
