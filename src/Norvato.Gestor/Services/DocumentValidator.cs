/*
 * Accepts a string if it is blank, or if, after removing spaces, dashes, dots and slashes, it
 * holds 11 or 14 digits whose last two digits match mod-11 check digits. IsValid rejects any other
 * character, reduces the string to digits, then picks a check by digit count.
 */
using System.Linq;

namespace Norvato.Gestor.Services;

public static class DocumentValidator
{
 public static string Normalize(string document)
 {
  return new string(document.Where(char.IsDigit).ToArray());
 }

 public static bool IsValid(string document)
 {
  if (string.IsNullOrWhiteSpace(document))
  {
   // Null, empty or whitespace-only input is reported as valid.
   return true;
  }
  if (document.Any(character => !char.IsDigit(character) && character != ' ' && character != '-' && character != '.' && character != '/'))
  {
   return false;
  }
  string digits = Normalize(document);
  if (digits.Length == 0)
  {
   return false;
  }
  return digits.Length switch
  {
   11 => IsCpf(digits), 
   14 => IsCnpj(digits), 
   _ => false, 
  };
 }

 private static bool IsCpf(string document)
 {
  // A repeated-digit string such as 11111111111 passes both check-digit tests, so it is rejected
  // here first.
  if (document.All(character => character == document[0]))
  {
   return false;
  }
  int sum = 0;
  for (int i = 0; i < 9; i++)
  {
   sum += (document[i] - 48) * (10 - i);
  }
  // The trailing modulo 10 turns remainder 10 into 0. For example, a sum of 1 gives 10 % 11 = 10,
  // then 0.
  if (sum * 10 % 11 % 10 != document[9] - 48)
  {
   return false;
  }
  sum = 0;
  for (int j = 0; j < 10; j++)
  {
   sum += (document[j] - 48) * (11 - j);
  }
  return sum * 10 % 11 % 10 == document[10] - 48;
 }

 private static bool IsCnpj(string document)
 {
  if (document.All(character => character == document[0]))
  {
   return false;
  }
  int[] firstDigitWeights = new int[12]
  {
   5, 4, 3, 2, 9, 8, 7, 6, 5, 4,
   3, 2
  };
  int[] secondDigitWeights = new int[13]
  {
   6, 5, 4, 3, 2, 9, 8, 7, 6, 5,
   4, 3, 2
  };
  int sum = 0;
  for (int i = 0; i < 12; i++)
  {
   sum += (document[i] - 48) * firstDigitWeights[i];
  }
  if (CheckDigit(sum) != document[12] - 48)
  {
   return false;
  }
  sum = 0;
  for (int j = 0; j < 13; j++)
  {
   sum += (document[j] - 48) * secondDigitWeights[j];
  }
  return CheckDigit(sum) == document[13] - 48;
 }

 private static int CheckDigit(int sum)
 {
  // A sum of 25 leaves remainder 3, which gives check digit 8. Remainders 0 and 1 give 0.
  int remainder = sum % 11;
  if (remainder >= 2)
  {
   return 11 - remainder;
  }
  return 0;
 }
}
