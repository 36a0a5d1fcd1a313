/*
 * Names a set of barcode masks, with the list starting empty.
 */
using System;
using System.Collections.Generic;

namespace SYREVIA.Core.Shared.Models.BarcodeMasks
{
	public class Type
	{
		public string name;
		public List<Mask> masks;
		public Type()
		{
			this.masks = new List<Mask>();
		}
	}
}
