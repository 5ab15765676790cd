using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Operations.BaseOperations;

namespace SOLROTIA.Operations
{
  /// <summary>
  /// Matrices for erasure coding over a Galois field, with a static cache of encoding matrices.
  /// </summary>
  class VandMatrix
  {
    /// <summary>
    /// The cache is a plain Dictionary with no lock.
    /// </summary>
    private static Dictionary<VMID, byte[][]> cache = new Dictionary<VMID, byte[][]>();

    public static byte[][] GetVMMatrix(int sourceCount, int erasureCount)
    {
      VMID vmid = new VMID(sourceCount, erasureCount);

      if (!cache.ContainsKey(vmid))
      {
        cache.Add(vmid, GenerateVandermondeMatrixOverGF(sourceCount, erasureCount));
      }

      return cache[vmid];
    }

    /// <summary>
    /// Row i, column j holds (j+1) to the power i; row 0 is all ones, so parity 0 is the XOR of the
    /// sources.
    /// </summary>
    public static byte[][] GenerateVandermondeMatrixOverGF(int sourceCount, int erasureCount)
    {
      byte[][] matrixOverGF = new byte[erasureCount][];

      for (int i = 0; i < erasureCount; i++)
      {
        matrixOverGF[i] = new byte[sourceCount];
      }

      for (int i = 0; i < erasureCount; i++)
      {
        for (int j = 0; j < sourceCount; j++)
        {
          matrixOverGF[i][j] = 1;

          for (int k = 0; k < i; k++)
          {
            matrixOverGF[i][j] = GFMathHelper.MultOverGF(matrixOverGF[i][j], j + 1);
          }
        }
      }

      return matrixOverGF;
    }

    /**
     * Generate inversion matrix from given integer matrix.
     * 
     * To compute the inversion, Gaussian elimination is used. 
     */
    public static int[][] GenerateInverseMatrix(int[][] matrix)
    {
      int X = matrix.GetLength(0);
      int[][] result = new int[X][];

      for (int i = 0; i < X; i++)
      {
        result[i] = new int[X];
      }

      for (int i = 0; i < X; i++)
      {
        // Solves one linear system per column, using the transpose with unit vector e_i as the
        // right-hand side.
        int[][] a = new int[X][];
        for (int j = 0; j < X; j++)
        {
          a[j] = new int[X + 1];

          if (j == i)
          {
            a[j][X] = 1;
          }

          for (int k = 0; k < X; k++)
          {
            // fill each row of augmented matrix		    
            a[j][k] = matrix[k][j];
          }
        }

        int[] ares = VandMatrix.GaussianElimination(a);
        for (int k = 0; k < X; k++)
        {
          result[i][k] = ares[k];
        }
      }

      return result;
    }

    /**
     * This function will perform gaussian elimination and return the 
     * solution of the system.
     */
    public static int[] GaussianElimination(int[][] matrix)
    {
      int X = matrix.GetLength(0);
      // phase-1 
      for (int i = 0; i < X - 1; i++)
      {
        // find non-zero diagonal element and swap the equation with the 
        // one below the present equation  
        if (matrix[i][i] == 0)
        {
          bool nonZeroFound = false;
          for (int j = i; j < X; j++)
          {
            if (matrix[j][i] != 0)
            {
              int[] temp = matrix[i];
              matrix[i] = matrix[j];
              matrix[j] = temp;
              nonZeroFound = true;
              break;
            }
          }

          // With no nonzero pivot the column is skipped, and back substitution then divides by
          // zero.
          if (!nonZeroFound)
            continue;
        }

        // i is the index of the present equation
        // j is the index of the equation below the present equation
        // k is the index of the present variable
        for (int j = i + 1; j < X; j++)
        {
          if (matrix[j][i] != 0)
          {
            int hold = matrix[j][i];

            // to count through the variables
            // this counting starts from i
            for (int k = i; k < X + 1; k++)
            {
              // Removes variable i from row j by cross-multiplying rather than dividing; in
              // GF(2^n) addition is XOR.
              matrix[j][k] = GFMathHelper.MultOverGF(matrix[i][k], hold) ^
                                        GFMathHelper.MultOverGF(matrix[j][k], matrix[i][i]);
            }
          }
        }
      }

      // phase-2 (back substitution)
      // Compute the values from bottom to top
      int[] result = new int[X];
      result[X - 1] = GFMathHelper.DivOverGF(matrix[X - 1][X], matrix[X - 1][X - 1]);
      for (int i = X - 2; i >= 0; i--)
      {
        result[i] = matrix[i][X];
        for (int j = i + 1; j < X; j++)
        {
          result[i] = result[i] ^ GFMathHelper.MultOverGF(matrix[i][j], result[j]);
        }

        result[i] = GFMathHelper.DivOverGF(result[i], matrix[i][i]);
      }

      return result;
    }

    /// <summary>
    /// IDs below len are sources, giving unit rows; the others are parity rows with powers ID-len,
    /// matching the encoder only when len equals the source count.
    /// </summary>
    public static int[][] GenerateVandermondeMatrixOverGF(int[] fragIDs)
    {
      int len = fragIDs.Length;
      int[][] Matrix = new int[len][];

      for (int i = 0; i < len; i++)
      {
        Matrix[i] = new int[len];
      }

      int j = -1;
      foreach (int encodedDataBlockID in fragIDs)
      {
        j++;
        if (encodedDataBlockID < len)
        {
          // corresponding source block
          Matrix[j][encodedDataBlockID] = 1;
        }
        else
        {
          for (int i = 0; i < len; i++)
          {
            Matrix[j][i] = 1;
            for (int k = 0; k < encodedDataBlockID - len; k++)
            {
              Matrix[j][i] = GFMathHelper.MultOverGF(Matrix[j][i], i + 1);
            }
          }
        }
      }

      return Matrix;
    }
  }
}
