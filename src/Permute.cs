using System;
using System.Windows.Forms;
using System.IO;

namespace TorbeRel
{
	/// <summary>
	/// Permutations of a multiset: K kinds, R[i] copies of kind i, numbered in the order they are
	/// generated.
	/// </summary>
	public class Permute
	{
		private System.IO.StreamWriter sw;
		public Permute(string file)
		{
			int K, N;
			int[] R;
			int[,] A;
			int NPERMUT, IFAULT;
			int Nselected;
            // Input: K, the K counts, how many to write, then their numbers, ascending since only
            // Selected[NPM] is awaited at a time.
            StreamReader sr = new StreamReader(file);
			K = Convert.ToInt16(Convert.ToDouble(sr.ReadLine().Trim()));
			R = new int[K + 1];
			N = 0;
			for (int i = 1; i <= K; i++)
			{
				R[i] = Convert.ToInt16(Convert.ToDouble(sr.ReadLine().Trim()));
				N = N + R[i];
			}
			Nselected = Convert.ToInt32(Convert.ToDouble(sr.ReadLine().Trim()));
			var Selected = new int[Nselected + 1];
			for (int i = 1; i <= Nselected; i++)
			{
				Selected[i] = Convert.ToInt32(Convert.ToDouble(sr.ReadLine().Trim()));
			}
			sr.Close();
            A = new int[K + 1, N + 1];
			NPERMUT = 0;
			IFAULT = 0;
			// The writer empties the same file, so it opens after reading; output is 0 (or -1 for
			// a zero count), then N lines per choice.
			sw = new System.IO.StreamWriter(file);

			PERMUT(N, K, R, A, ref NPERMUT, ref IFAULT, Selected, Nselected);

			if (IFAULT != 0)
			{
				sw.WriteLine(0 - IFAULT);
			}
			sw.Close();
		}

		private void PERMUT(int N, int K, int[] R, int[,] A, ref int NPERMUT, ref int IFAULT, int[] Selected, int Nselected)
		{
			int R1 = 0;
			int L = 0;
			int L1 = 0;
			int L2 = 0;
			int I = 0;
			int IA = 0;
			int IAI = 0;
			int J = 0;
			int JJ = 0;
			int NLEFT = 0;
			int YZ = 0;
			int IPOS = 0;
			int ICOUNT = 0;
			bool FOUND = false;
			int NPM = 1; // 1-based index into Selected
			IFAULT = 1;
			//  CHECK ALL ELEMENTS OF ARRAY R = 0
			for (I = 1; I <= K; I++)
			{
				if (R[I] == 0)
					return;
			}
			IFAULT = 2;
			//  CHECK NO OF UNITS IN R = NO OF ELEMENTS IN A (N)
			YZ = 0;
			for (I = 1; I <= K; I++)
			{
				YZ = YZ + R[I];
			}
			if (YZ != N)
			{
				return;
			}
			//  SET IFAULT = 0 INITIALLY
			IFAULT = 0;
			sw.WriteLine(0);
			//  SET PERMUTATION COUNT = 1 INITIALLY
			ICOUNT = 1;
			//  FILL ARRAY A WITH FIRST PERMUTATION
			NLEFT = N;
			L = K - 1;
			for (L2 = 1; L2 <= L; L2++)
			{
				YZ = R[L2];
				IPOS = 1;
				while (IPOS <= YZ)
				{
					A[L2, IPOS] = L2;
					IPOS++;
				}
				IA = R[L2] + 1;
				IPOS = IA;
				while (IPOS <= NLEFT)
				{
					A[L2, IPOS] = L2 + 1;
					IPOS++;
				}
				NLEFT -= R[L2];
			}
			while (NPM <= Nselected)
			{
				L = K - 1;
				L1 = R[K] + R[L];
				//  THE FIRST PERMUTATION IS ALREADY IN A
				if (ICOUNT != 1)
				{
					FOUND = false;
					while (!FOUND)
					{
						//  SEARCH FOR PAIRS OF L AND L+1
						IA = 1;
						while (IA <= L1 - 1 && !FOUND)
						{
							J = IA + 1;
							if (A[L, IA] == L && A[L, J] == L + 1)
							{
								// Turning L, L+1 into L+1, L and sorting the places before it
								// gives the row's next order.
								JJ = IA - 2;
								A[L, IA] = A[L, J];
								A[L, J] = A[L, IA] - 1;
								FOUND = true;
							}
							IA++;
						}
						if (!FOUND)
						{
							//  IF ORDER (N, N-1,...2,1)
							//     THEN     REVERSE ORDER = (1,2,...N-1,N)
							//     OTHERWISE, CONTINUE THROUGH ALGORITHM
							if (L1 != 1)
							{
								// No such pair means the row is in its last order, so reversing
								// restores its first and row L-1 advances.
								L2 = L1 / 2;
								IA = 1;
								while (IA <= L2)
								{
									R1 = L1 + 1 - IA;
									IAI = A[L, IA];
									A[L, IA] = A[L, R1];
									A[L, R1] = IAI;
									IA++;
								}
							}
							L--;
							if (L <= 0)
							{
								NPERMUT = ICOUNT - 1;
								return;
							}
							L1 += R[L];
						}
					}
					//  interchange pairs of L+1 and L in front of the swapped pair until none remain
					do
					{
						L2 = 0;
						IA = 1;
						while (IA <= JJ)
						{
							J = IA + 1;
							if (A[L, IA] == L + 1 && A[L, J] == L)
							{
								L2 = 1;
								A[L, IA] = A[L, J];
								A[L, J] = A[L, IA] + 1;
							}
							IA++;
						}
					} while (L2 == 1);
				}
				IA = 1;
				while (IA <= N)
				{
					// Counts 2 and 1 give 1 1 2, 1 2 1, 2 1 1 for numbers 1 to 3.
					A[K, IA] = A[1, IA];
					IA++;
				} 
				if (K != 2)
				{
					//  copy array A(L1) to A(K) each time.
					L = K - 1;
					L1 = 2;
					for (L2 = L1; L2 <= L; L2++)
					{
						YZ = 1;
						IA = 1;
						while (IA <= N)
						{
							if (A[K, IA] == L2)
							{
								A[K, IA] = A[L2, YZ];
								YZ++;
							}
							IA++;
						}
					}
				}
				if (ICOUNT == Selected[NPM])
				{
					for (int ii = 1; ii <= N; ii++)
					{
						sw.WriteLine(A[K, ii]);
					}
					NPM++;
				}
				ICOUNT++;
			}
		}
	}
}
