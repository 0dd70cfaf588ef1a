using System;

namespace AntiDebugging
{
	/// <summary>
	/// Builds public/private key pairs from two random probable primes.
	/// </summary>
	internal class CurveKeyBuilder
	{
		/// <summary>
		/// Default certainty for the primality tests.
		/// </summary>
		private const int DefaultTests = 12;

		/// <summary>
		/// Parameters used for key generation.
		/// </summary>
		private EllipticCurve _parameters;

		/// <summary>
		/// Default public exponent 65537.
		/// </summary>
		private static readonly BigNumber DefaultPublicExponent = BigNumber.ValueOf(65537L);

		public CurveKeyBuilder()
		{
		}

		/// <summary>
		/// Sets the parameters used for key generation.
		/// </summary>
		/// <param name="parameters">Random source and key strength, optionally with exponent and certainty</param>
		internal void UseCurve(ICurveParameters parameters)
		{
			if (parameters is EllipticCurve)
			{
				_parameters = (EllipticCurve)parameters;
				return;
			}
			// Any other parameters get exponent 65537 and certainty 12.
			_parameters = new EllipticCurve(DefaultPublicExponent, parameters.Random, parameters.Strength, CurveKeyBuilder.DefaultTests);
		}

		/// <summary>
		/// Generates a key pair: two probable primes whose product has the requested bit length,
		/// the private exponent and the values that speed up private key operations.
		/// </summary>
		/// <returns>The public and the private part</returns>
		internal ResultPair GenerateKeyPair()
		{
			BigNumber p;
			BigNumber q;
			BigNumber n;
			BigNumber d;
			BigNumber e;
			BigNumber pSub1;
			BigNumber qSub1;
			BigNumber phi;
			// The bits are split with p taking the extra one, e.g. strength 2048 gives 1024 and
			// 1024, and strength 1025 gives 513 and 512.
			int pBitLength = (_parameters.Strength + 1) / 2;
			int qBitLength = _parameters.Strength - pBitLength;
			e = _parameters.PublicExponent;
			while (true)
			{
				p = new BigNumber(pBitLength, 1, _parameters.Random);
				// gcd(e, p-1) = 1 keeps e invertible modulo phi, so ModInverse below succeeds.
				if (!p.Mod(e).Equals(BigNumber.One) && p.IsProbablePrime(_parameters.Certainty) && e.Gcd(p.Subtract(BigNumber.One)).Equals(BigNumber.One))
				{
					break;
				}
			}
			while (true)
			{
				q = new BigNumber(qBitLength, 1, _parameters.Random);
				if (!q.Equals(p) && !q.Mod(e).Equals(BigNumber.One) && q.IsProbablePrime(_parameters.Certainty) && e.Gcd(q.Subtract(BigNumber.One)).Equals(BigNumber.One))
				{
					n = p.Multiply(q);
					// A product of a-bit and b-bit numbers can be a+b-1 bits long. A short n is
					// rejected and a new q is drawn.
					if (n.BitLength == _parameters.Strength)
					{
						break;
					}
					p = p.Max(q);
				}
			}
			// Makes p the larger prime before qInv = q^-1 mod p is computed.
			if (p.CompareTo(q) < 0)
			{
				phi = p;
				p = q;
				q = phi;
			}
			pSub1 = p.Subtract(BigNumber.One);
			qSub1 = q.Subtract(BigNumber.One);
			phi = pSub1.Multiply(qSub1);
			d = e.ModInverse(phi);
			// dP, dQ and qInv let private operations work modulo p and q separately.
			BigNumber dP = d.Remainder(pSub1);
			BigNumber dQ = d.Remainder(qSub1);
			BigNumber qInv = q.ModInverse(p);
			return new ResultPair(new PointEncoding(false, n, e), new PublicKeyBlob(n, e, d, p, q, dP, dQ, qInv));
		}
	}
}
