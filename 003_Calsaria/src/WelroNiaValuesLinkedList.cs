using System.Collections.Generic;

namespace Calsaria
{
	/// <summary>
	/// Values are only appended at the end and never sorted. Read and RemoveValuesBefore assume
	/// they are in ascending time order.
	/// </summary>
	class WelroNiaValuesLinkedList : LinkedList<WelroNiaValue>
	{
		/* constructors */

		public WelroNiaValuesLinkedList() : base() {}



		/* public methods */

		// read the values related to the time range, normalized to timespan
		// timespan positive: average over timespan
		// timespan negative: each stored value within the time range is returned separately
		public WelroNiaValues Read(long nDateTime1, long nDateTime2, long nTimeSpan, EnqueueMessages_ pEnqueueMessages)
		{
			WelroNiaValue cWelroNiaValue;
			LinkedListNode<WelroNiaValue> cLinkedListNode;


			// translate the two special DateTime values, that are "out of range" numbers, into the min and max range values
			if (nDateTime1 < WelroNiaTimer.DateTime_Valid)
			{
				nDateTime1 = WelroNiaTimer.DateTime_Beginning;
			}
			if (nDateTime2 < WelroNiaTimer.DateTime_Valid)
			{
				nDateTime2 = WelroNiaTimer.DateTime_Infinity;
			}


			// peak-to-peak is signalled with negative timespans, mask the sign of the nTimeSpan and remember its peak-to-peak nature in flag bPeakToPeak
			bool bPeakToPeak;
			if (nTimeSpan < 0)
			{
				bPeakToPeak = true;
				nTimeSpan = -nTimeSpan;
			}
			else
			{
				bPeakToPeak = false;
			}
			// check that no timespan is less than the minimum sampling period
			if (nTimeSpan < WelroNiaTimer.SamplingTimeSpan_Minimum)
			{
				// Clamping keeps every slot width at or above the minimum sampling period,
				// whatever the caller passes.
				nTimeSpan = WelroNiaTimer.SamplingTimeSpan_Minimum;
			}
			// check that the linked list is not empty
			if (Count == 0)
			{
				return new WelroNiaValues();
			}
			// check that the time range is larger than 0
			if ((nDateTime2 - nDateTime1) <= 0)
			{
				return new WelroNiaValues();
			}


			// fetch series of peaks or averaged values

			WelroNiaValues cWelroNiaValues_Return = new WelroNiaValues();


			if (bPeakToPeak) // fetch peaks
			{
				// move the reading pointer along all values until you reach the first value that fits the search range
				LinkedListNode<WelroNiaValue> cLinkedListNode_P = First;
				while (cLinkedListNode_P != null)
				{
					// The first value ending after the range stops the scan, so later values are
					// never examined. Values starting before nDateTime1 are skipped even if they
					// overlap the range.
					if (cLinkedListNode_P.Value.nDateTime2 > nDateTime2)
					{
						break;
					}
					else if (cLinkedListNode_P.Value.nDateTime1 < nDateTime1)
					{
						cLinkedListNode_P = cLinkedListNode_P.Next;
						continue;
					}
					else
					{
						cWelroNiaValue = new WelroNiaValue(0, 0, cLinkedListNode_P.Value.nValue, cLinkedListNode_P.Value.nDateTime1, cLinkedListNode_P.Value.nDateTime2);
						cWelroNiaValues_Return.AddValue(cWelroNiaValue);
						// Called once per value so pending messages keep being handled during long
						// reads.
						pEnqueueMessages();
						cLinkedListNode_P = cLinkedListNode_P.Next;
					}
				}

				return cWelroNiaValues_Return;
			}


			// fetch averaged values

			cLinkedListNode = First;

			// move the reading pointer along the time axes until you reach the first value that fits the search range
			cWelroNiaValue = new WelroNiaValue(0, 0, 0.0, 0, 0);
			double nValue_Integral = 0.0;
			long nDateTime_Integral = 0;
			// If no value ends after nDateTime1, the node ends up null, the slot stays at 0..0 and
			// an empty list is returned.
			for (cLinkedListNode = First; cLinkedListNode != null; cLinkedListNode = cLinkedListNode.Next)
			{
				if (nDateTime1 < cLinkedListNode.Value.nDateTime2)
				{
					// Slots are aligned to multiples of nTimeSpan. For example, a value starting
					// at 1234 with span 100 opens slot 1200..1300, which may begin before
					// nDateTime1.
					cWelroNiaValue.nDateTime1 = cLinkedListNode.Value.nDateTime1 - (cLinkedListNode.Value.nDateTime1 % nTimeSpan);
					cWelroNiaValue.nDateTime2 = cWelroNiaValue.nDateTime1 + nTimeSpan;
					break;
				}
			}

			while (true)
			{
				if (cLinkedListNode == null)
				{
					break;
				}
				else
				{
					if (cLinkedListNode.Value.nDateTime1 < cWelroNiaValue.nDateTime2 && cLinkedListNode.Value.nDateTime2 > cWelroNiaValue.nDateTime1) // if it overlaps
					{
						// compute the intersection of the linked list interval with the interval defined by cWelroNiaValue
						long nDateTimeIntersect1;
						if (cLinkedListNode.Value.nDateTime1 < cWelroNiaValue.nDateTime1)
						{
							nDateTimeIntersect1 = cWelroNiaValue.nDateTime1;
						}
						else
						{
							nDateTimeIntersect1 = cLinkedListNode.Value.nDateTime1;
						}
						long nDateTimeIntersect2;
						if (cLinkedListNode.Value.nDateTime2 > cWelroNiaValue.nDateTime2)
						{
							nDateTimeIntersect2 = cWelroNiaValue.nDateTime2;
						}
						else
						{
							nDateTimeIntersect2 = cLinkedListNode.Value.nDateTime2;
						}
						if (nDateTimeIntersect2 > nDateTimeIntersect1) // just to be sure
						{
							long nDateTimeDiff = nDateTimeIntersect2 - nDateTimeIntersect1;
							nDateTime_Integral += nDateTimeDiff;
							// This is a time-weighted sum: value 10 over 30 ticks and value 20
							// over 70 ticks average to (300 + 1400) / 100 = 17.
							nValue_Integral += (cLinkedListNode.Value.nValue * nDateTimeDiff);
						}

						// move one step on the time axes
						if (cLinkedListNode.Value.nDateTime2 <= cWelroNiaValue.nDateTime2)
						{
							if (cLinkedListNode.Next == null)
							{
								if (cLinkedListNode.Value.nDateTime2 < cWelroNiaValue.nDateTime2)
								{
									// When the last value ends inside the slot, that partly
									// covered slot is dropped instead of averaged.
									return cWelroNiaValues_Return;
								}
							}
							cLinkedListNode = cLinkedListNode.Next;
						}
						else // the link reaches beyond the time range, move the time range forward
						{
							if (nDateTime_Integral > 0)
							{
								// Slots with no covered time are not emitted, but nSeqNr still
								// counts them, so gaps show as missing sequence numbers.
								cWelroNiaValue.nValue = nValue_Integral / nDateTime_Integral;
								cWelroNiaValues_Return.AddValue(cWelroNiaValue);
							}
							// The node is not advanced, so the value reaching past the old slot is
							// integrated again into the new one.
							cWelroNiaValue = new WelroNiaValue(0, cWelroNiaValue.nSeqNr + 1, 0.0, cWelroNiaValue.nDateTime2, cWelroNiaValue.nDateTime2 + nTimeSpan);
							nValue_Integral = 0.0;
							nDateTime_Integral = 0;

							// to avoid out-of-range DateTime values
							if (cWelroNiaValue.nDateTime2 > nDateTime2)
							{
								// The freshly reset slot is abandoned, so no slot ending after
								// nDateTime2 is returned.
								break;
							}
						}
					}
					else // if there is no overlap
					{
						if (cLinkedListNode.Value.nDateTime2 <= cWelroNiaValue.nDateTime1) // if the link is before the time range, move one link forward
						{
							cLinkedListNode = cLinkedListNode.Next;
							continue;
						}
						else
							if (cLinkedListNode.Value.nDateTime1 >= cWelroNiaValue.nDateTime2) // if the link is pushed beyond the time range, move the time range forward
						{
							if (nDateTime_Integral > 0)
							{
								cWelroNiaValue.nValue = nValue_Integral / nDateTime_Integral;
								cWelroNiaValues_Return.AddValue(cWelroNiaValue);
							}
							cWelroNiaValue = new WelroNiaValue(0, cWelroNiaValue.nSeqNr + 1, 0.0, cWelroNiaValue.nDateTime2, cWelroNiaValue.nDateTime2 + nTimeSpan);
							nValue_Integral = 0.0;
							nDateTime_Integral = 0;

							// to avoid out-of-range DateTime values
							if (cWelroNiaValue.nDateTime2 > nDateTime2)
							{
								break;
							}
						}
					}

					// assumed to do message hadling here, in case of lot of values
					pEnqueueMessages();
				}
			}
			// Only running out of values leaves a filled slot here, for example when the last
			// value ends exactly on a slot end.
			if (nDateTime_Integral > 0)
			{
				cWelroNiaValue.nValue = nValue_Integral / nDateTime_Integral;
				cWelroNiaValues_Return.AddValue(cWelroNiaValue);
			}

			return cWelroNiaValues_Return;
		}



		// variants of the adding values to the list
		public void AddValue(WelroNiaValue cWelroNiaValue)
		{
			if (cWelroNiaValue != null)
			{
				// A copy is stored, so later changes to the caller's object do not alter the list.
				WelroNiaValue cWelroNiaValue_New = new WelroNiaValue(cWelroNiaValue);
				AddLast(cWelroNiaValue_New);
			}
		}
		// variants of the adding values to the list
		public bool AddValueIfNewTimeSpan(WelroNiaValue cWelroNiaValue)
		{
			if (cWelroNiaValue != null)
			{
				if (Last == null)
				{
					WelroNiaValue cWelroNiaValue_New = new WelroNiaValue(cWelroNiaValue);
					AddLast(cWelroNiaValue_New);
					return true;
				}
				else if (Last.Value.nDateTime1 != cWelroNiaValue.nDateTime1 && Last.Value.nDateTime2 != cWelroNiaValue.nDateTime2)
				{
					WelroNiaValue cWelroNiaValue_New = new WelroNiaValue(cWelroNiaValue);
					AddLast(cWelroNiaValue_New);
					return true;
				}
			}
			return false;
		}
		// variants of the adding values to the list
		public void AddValueIfNewSeqNr(WelroNiaValue cWelroNiaValue)
		{
			if (cWelroNiaValue != null)
			{
				// Only the last value's nSeqNr is compared, so a duplicate of an older entry is
				// appended again.
				if (Last == null)
				{
					WelroNiaValue cWelroNiaValue_New = new WelroNiaValue(cWelroNiaValue);
					AddLast(cWelroNiaValue_New);
				}
				else if (Last.Value.nSeqNr != cWelroNiaValue.nSeqNr)
				{
					WelroNiaValue cWelroNiaValue_New = new WelroNiaValue(cWelroNiaValue);
					AddLast(cWelroNiaValue_New);
				}
			}
		}



		public WelroNiaValue LastValue()
		{
			LinkedListNode<WelroNiaValue> cLinkedListNode_Last = Last;
			if (cLinkedListNode_Last != null)
			{
				return cLinkedListNode_Last.Value;
			}
			return null;
		}



		// variants of the deleting values to the list
		public void RemoveValuesBefore(long nDateTime)
		{
			while (true)
			{
				LinkedListNode<WelroNiaValue> cLinkedListNode_First = First;
				if (cLinkedListNode_First != null)
				{
					// Removal stops at the first value that does not end before nDateTime, so a
					// value ending exactly at nDateTime is kept.
					if (nDateTime > cLinkedListNode_First.Value.nDateTime2)
					{
						RemoveFirst();
					}
					else
					{
						break;
					}
				}
				else
				{
					break;
				}
			}
		}
		public void RemoveAllValues()
		{
			Clear();
		}



		/* destructors */

		~WelroNiaValuesLinkedList()
		{
		}
	}

	class WelroNiaValues : List<WelroNiaValue>
	{
		/* constructors */

		public WelroNiaValues() : base() {}



		/* public methods */

		// variants of the adding values to the list
		public void AddValue(WelroNiaValue cWelroNiaValue)
		{
			if (cWelroNiaValue != null)
			{
				WelroNiaValue cWelroNiaValue_New = new WelroNiaValue(cWelroNiaValue);
				Add(cWelroNiaValue_New);
			}
		}
		// variants of the adding values to the list
		public void AddValues(WelroNiaValues aWelroNiaValues)
		{
			if (aWelroNiaValues != null)
			{
				foreach (WelroNiaValue cWelroNiaValue in aWelroNiaValues)
				{
					AddValue(cWelroNiaValue);
				}
			}
		}



		/* destructors */

		~WelroNiaValues()
		{
		}
	}

}
