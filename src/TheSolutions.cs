/*
 * Stores records of three integers plus copies of an input and an output list, appended in order
 * and read back by position.
 */
using System.Collections;

namespace Allaria {
	internal class TheSolutions {
		internal ArrayList list;
		internal TheSolutions() {
			list = new ArrayList ();
		}
		/// <summary>
		/// Appends, so the first record added is read with isol 0.
		/// </summary>
		internal void AddASolution(int tunb, int begaddress, int length, ArrayList input, ArrayList output) {
			list.Add(new ASolution(tunb,begaddress,length,input,output));
		}
		internal int GetTunb(int isol) {
			return ((ASolution)list[isol]).tunb;
		}
		internal int GetBegAddress(int isol) {
			return ((ASolution)list[isol]).begaddress;
		}
		internal int GetLength(int isol) {
			return ((ASolution)list[isol]).length;
		}
		/// <summary>
		/// Hands out the stored copy, so changes made by the caller alter the record.
		/// </summary>
		internal ArrayList GetInput(int isol) {
			return ((ASolution)list[isol]).input;
		}
		internal ArrayList GetOutput(int isol) {
			return ((ASolution)list[isol]).output;
		}

		class ASolution {
			internal int tunb;
			internal int begaddress;
			internal int length;
			internal ArrayList input;
			internal ArrayList output;

			internal ASolution(int tunb, int begaddress, int length, ArrayList input, ArrayList output) {
				this.tunb = tunb;
				this.begaddress = begaddress;
				this.length = length;
				// Shallow copy: later changes to the caller's lists don't reach this record, but
				// the elements are shared.
				this.input = (ArrayList)input.Clone();
				this.output = (ArrayList)output.Clone();
			}
		}

	}

}
