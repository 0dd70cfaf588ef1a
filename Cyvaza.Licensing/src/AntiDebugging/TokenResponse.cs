/*
 * Maps a JSON token reply (access_token, token_type, expires_in, refresh_token) onto four
 * properties through Newtonsoft.Json attributes. The string constructor parses into a temporary
 * instance and copies its values. ToString writes JSON back through the same shared serializer.
 * Equality and hashing cover all four values.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace AntiDebugging
{
	internal class TokenResponse : IEquatable<TokenResponse>
	{
		private string accessToken;

		private string tokenType;

		private long expiresIn;

		private string refreshToken;

		/// <summary>
		/// One serializer instance is shared by every parse and every ToString call.
		/// </summary>
		private static readonly JsonSerializer serializer = new JsonSerializer();

		[JsonProperty(PropertyName = "access_token")]
		public string AccessToken
		{
			get
			{
				return accessToken;
			}
			set
			{
				accessToken = value;
			}
		}

		[JsonProperty(PropertyName = "token_type")]
		public string TokenType
		{
			get
			{
				return tokenType;
			}
			set
			{
				tokenType = value;
			}
		}

		[JsonProperty(PropertyName = "expires_in")]
		public long ExpiresIn
		{
			get
			{
				return expiresIn;
			}
			set
			{
				expiresIn = value;
			}
		}

		[JsonProperty(PropertyName = "refresh_token")]
		public string RefreshToken
		{
			get
			{
				return refreshToken;
			}
			set
			{
				refreshToken = value;
			}
		}

		public TokenResponse()
		{
		}

		public TokenResponse(string json)
		{
			if (json == null)
			{
				throw new ArgumentNullException(StringResources.GetString(3473));
			}
			// Fields absent from the JSON keep their defaults: null for the strings and 0 for
			// ExpiresIn.
			TokenResponse parsed = serializer.Deserialize<TokenResponse>(new JsonTextReader(new StringReader(json)));
			AccessToken = parsed.AccessToken;
			TokenType = parsed.TokenType;
			ExpiresIn = parsed.ExpiresIn;
			RefreshToken = parsed.RefreshToken;
		}

		/// <summary>
		/// object.Equals checks for nulls before calling the virtual Equals, so two null operands
		/// compare equal.
		/// </summary>
		public static bool operator ==(TokenResponse left, TokenResponse right)
		{
			return object.Equals(left, right);
		}

		public static bool operator !=(TokenResponse left, TokenResponse right)
		{
			return !object.Equals(left, right);
		}

		public bool Equals(TokenResponse other)
		{
			if ((object)other == null)
			{
				return false;
			}
			if ((object)this == (object)other)
			{
				return true;
			}
			// string.Equals is ordinal and treats two nulls as equal, so tokens with unset fields
			// can match.
			if (string.Equals(AccessToken, other.AccessToken))
			{
				if (string.Equals(TokenType, other.TokenType))
				{
					if (ExpiresIn == other.ExpiresIn)
					{
						return string.Equals(RefreshToken, other.RefreshToken);
					}
				}
			}
			return false;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if ((object)this == obj)
			{
				return true;
			}
			// Requiring the exact type stops a subclass instance from equaling a base instance.
			if (obj.GetType() != GetType())
			{
				return false;
			}
			return Equals((TokenResponse)obj);
		}

		public override int GetHashCode()
		{
			// Multiply-by-397 and XOR fold in the four hashes, with null strings counting as 0.
			// For example, all-null fields with ExpiresIn 0 hash to 0.
			return ((((AccessToken != null) ? AccessToken.GetHashCode() : 0) * 397 ^ ((TokenType != null) ? TokenType.GetHashCode() : 0)) * 397 ^ ExpiresIn.GetHashCode()) * 397 ^ ((RefreshToken != null) ? RefreshToken.GetHashCode() : 0);
		}

		public override string ToString()
		{
			// Output uses the JsonProperty names, so the string constructor can read it back.
			using (StringWriter stringWriter = new StringWriter())
			{
				serializer.Serialize(stringWriter, this);
				return stringWriter.GetStringBuilder().ToString();
			}
		}
	}
}
