using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Extensions;

namespace LibCalvevik
{
	public class TGA
	{
		/// <summary>
		/// File reference to the TGA image
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// How many bytes the Image ID field length is
		/// </summary>
		public int IDLength { get; set; }

		/// <summary>
		/// If 1 (Color Map) or 0 (No Color Map)
		/// 1 will mean that image data bytes contain an index value of where the tpixel can be found
		/// </summary>
		public int ColorMapType { get; set; }

		/// <summary>
		/// TGA Specification: Truevision TGA File Format Specification Version 2.0
		/// </summary>
		public int ImageTypeCode { get; set; }

		/// <summary>
		/// Color Map: First Entry Index
		/// </summary>
		public short ColorMapOrigin { get; set; }

		/// <summary>
		/// Color Map: Entry Count
		/// </summary>
		public short ColorMapLength { get; set; }

		/// <summary>
		/// ColorMap Entry Size - Number of Bits Per Palette Entry
		/// </summary>
		public int ColorMapEntrySize { get; set; }
		public short XOrigin { get; set; }
		public short YOrigin { get; set; }
		public short Width { get; set; }
		public short Height { get; set; }
		public int ImagePixelSize { get; set; }
		public int ImageDescriptor { get; set; }

		/// <summary>
		/// Readable .NET image.
		/// </summary>
		public Bitmap Image { get; set; }
		public byte[] ImageBytes { get; set; }

		/// <summary>
		/// INFO - [26 bytes]
		/// TGA Version 2 signature
		/// https://en.wikipedia.org/wiki/Truevision_TGA#Extensions_and_developer_area
		/// </summary>
		public byte[] Footer { get; set; }
		public bool IsTGAv2 { get; set; }

		/// <summary>
		/// An array holding each color index.
		/// </summary>
		public List<Color> palette = new List<Color>();

		public class DataType
		{
			public int Id { get; set; }
			public string Name { get; set; }
		}

		public static class DataTypes
		{
			public static DataType NoImageData = new DataType()
			{
				Id = 0,
				Name = "No Image Data"
			};

			public static DataType UncompressedColorMapped = new DataType()
			{
				Id = 1,
				Name = "Uncompressed Color Mapped"
			};

			public static DataType UncompressedRGB = new DataType()
			{
				Id = 2,
				Name = "Uncompressed RGB"
			};

			public static DataType UncompressedBW = new DataType()
			{
				Id = 3,
				Name = "Uncompressed BW"
			};

			public static DataType RLEColorMapped = new DataType()
			{
				Id = 9,
				Name = "RLE Color Mapped"
			};

			public static DataType RLERGB = new DataType()
			{
				Id = 10,
				Name = "RLE RGB"
			};

			public static DataType RLEBW = new DataType()
			{
				Id = 11,
				Name = "RLE BW"
			};

			public static DataType FromId(int id)
			{
				switch (id)
				{
					case 0: return NoImageData;
					case 1: return UncompressedColorMapped;
					case 2: return UncompressedRGB;
					case 3: return UncompressedBW;
					case 9: return RLEColorMapped;
					case 10: return RLERGB;
					case 11: return RLEBW;
					default: return null;
				}
			}
		}
		
		public TGA(string path)
		{
			Path = path;
			Parse();
		}

		/// <summary>
		/// Parses this file to a TGA image map.
		/// </summary>
		private void Parse()
		{
			try
			{
				using(var reader = new BinaryReader(File.Open(Path, FileMode.Open, FileAccess.Read)))
				{
					/*
					 [INFO]
					 Header size: min 18 bytes [fixed] [SPECIFICATION]
					 Size of TGA Footer: 26 bytes [fixed] [TGA v2 Signature]
					 Read the last 26 bytes to check for the TGA v2 signature.
					*/
					reader.BaseStream.Seek(-26, SeekOrigin.End);
					// Files shorter than 26 bytes make this seek throw. The catch below logs it,
					// and Image stays null.
					Footer = reader.ReadBytes(26);
					// Only an exact 26-byte match counts as v2. The result later decides whether
					// the RLE data is cut by 26 bytes.
					IsTGAv2 = Footer.SequenceEqual(TGA_VER2_SIGNATURE);

					// Seek to image ID section
					reader.BaseStream.Seek(0, SeekOrigin.Begin);

					// Header size: min 18 [SPECIFICATION]
					/*
					TGA Header - 18 Bytes
					-           Offset	Length  Description
					Image ID    0x00	1       Number of Bytes describing the Image ID field length
					Color Map   0x01    1       [1]: uses color map; 0: color map data is absent
					Image       0x02	1       Compression and color types:
					Type Code                   0: no image data included
					                            1: uncompressed, color-mapped image
					                            2: uncompressed, RGB image
					                            3: uncompressed, black and white image (or color map greyscale)
					                            9: run-length encoded, color-mapped image
					                            10: run-length encoded, RGB image
					                            11: compressed, black and white image (or color map greyscale)
					Color Map   0x03	5	    Stores color map information (if one is used)
					Specification
					            Bytes 3 to 4: index of the first color map entry that is included in the file
					            Bytes 5 to 6: count of the number of color map entries included
					            Byte 7: number of bits per pixel
					Image       0x08  10
					Specificatn
					            0x08	2 	X origin of image
					            0x0A	2	Y origin of image
					            0x0C	2	Width of image
					            0x0E	2	Height of image
					            0x10	1	Image pixel size
					            0x11	1	Image descriptor byte
						                    Bits 3-0: number of attribute bits associated with each pixel
						                    Bit 4: reserved
						                    Bit 6: 00: origin(0,0) = bottom left of the image,
												   01: origin(0,0) = bottom right of the image
												   10: origin(0,0) = top left of the image,
												   11: origin(0,0) = top right of the image
					*/
					// Number of bytes describing Image ID Field Length
					IDLength = reader.ReadByte();

					// Color Map Type
					ColorMapType = reader.ReadByte();

					// Currently TGA Format does not support any other Color Map Type
					// 0-Not Used
					// 1-Indexed Color Map
					if(ColorMapType == 1 || ColorMapType == 0)
					{
						/*
						 TGA Image Types
						 0 - No Image Data
						 1 - Uncompressed Color-Mapped Image
						 2 - Uncompressed True-Color Image
						 3 - Uncompressed Black and White or Greyscale Image
						 9 - Run Length Encoded Color-Mapped Image
						 10 - Run Length Encoded True-Color Image
						 11 - Run Length Encoded Black and White or Greyscale Image
						*/
						ImageTypeCode = reader.ReadByte();

						// BinaryReader reads little-endian, as TGA stores it. Pixel or palette
						// data is read after the 18-byte header and the Image ID field.
						ColorMapOrigin = reader.ReadInt16();
						ColorMapLength = reader.ReadInt16();
						ColorMapEntrySize = reader.ReadByte();

						XOrigin = reader.ReadInt16();
						YOrigin = reader.ReadInt16();
						Width = reader.ReadInt16();
						Height = reader.ReadInt16();
						ImagePixelSize = reader.ReadByte();
						ImageDescriptor = reader.ReadByte();
						reader.ReadBytes(IDLength); // Image ID field, not kept

						// If there is a color map
						if(ImageTypeCode == DataTypes.UncompressedColorMapped.Id
						   || ImageTypeCode == DataTypes.RLEColorMapped.Id)
						{
							// For each palette color
							for(int i = 0; i < ColorMapLength; i++)
							{
								// A 15- or 16-bit entry holds five bits each of red, green and blue;
								// a wider one is blue, green, red bytes, then alpha if 32 bits.
								// Alpha is fixed at 255.
								if(ColorMapEntrySize == 15 || ColorMapEntrySize == 16)
								{
									int entry = reader.ReadUInt16();
									palette.Add(Color.FromArgb(255, (entry >> 10 & 31) * 255 / 31, (entry >> 5 & 31) * 255 / 31, (entry & 31) * 255 / 31));
									continue;
								}
								var blue = reader.ReadByte();
								var green = reader.ReadByte();
								var red = reader.ReadByte();
								if(ColorMapEntrySize == 32) reader.ReadByte();
								palette.Add(Color.FromArgb(255, red, green, blue));
							}

							// Create image from palette map and image map
							Image = new Bitmap(Width, Height);

							// Get image index to color palette lookup (non RLE)
							ImageBytes = reader.ReadBytes(Width * Height);

							// If is RLE image
							if(ImageTypeCode == DataTypes.RLEColorMapped.Id)
							{
								// INFO: I do not know if the image index lookup map or the palette is RLE encoded
								// and so far the RLE comes when the index is out of bound, so any
								// byte of 0xFF will break the decompressor, so the cut is required.
								if(IsTGAv2)
								{
									byte[] imageBytes = ImageBytes;
									// Drops the trailing 26 footer bytes so the decoder does not
									// read them as packets.
									Array.Resize(ref imageBytes, imageBytes.Length - 26);
									ImageBytes = imageBytes;
								}

								// Replaces the compressed bytes with exactly Width*Height decoded
								// indices.
								ImageBytes = DecompressRLE();
							}

							// Flip Image Vertically, if required
							if(((ImageDescriptor >> 5) & 1) == 0)
							{
								ImageBytes = FlipVertically();
							}

							// Parse each pixel from image index lookup map to palette color
							for(var y = Height - 1; y >= 0; y--)
							{
								for(int x = 0; x < Width; x++)
								{
									// Each index must be below palette.Count. A larger one throws,
									// and the catch below logs it with the image left partly
									// drawn.
									Image.SetPixel(x, y, palette[ImageBytes[y * Width + x]]);
								}
							}
						}


						// Is greyscale, no color map, straigth into intensity
						else if(ImageTypeCode == DataTypes.UncompressedBW.Id
						        || ImageTypeCode == DataTypes.RLEBW.Id)
						{
							// A palette or color map is not used as the bytes are
							// the luminosity itself. 255 = white, 0 = total black
							// We read this as a grayscale and present as grayscale.

							Image = new Bitmap(Width, Height);

							ImageBytes = reader.ReadBytes(Width * Height);

							if(ImageTypeCode == DataTypes.RLEBW.Id)
							{
								// INFO: I do not know if the image index lookup map or the palette is RLE encoded
								// and so far the RLE comes when the index is out of bound, so any
								// byte of 0xFF will break the decompressor, so the cut is required.
								if(IsTGAv2)
								{
									byte[] imageBytes = ImageBytes;
									Array.Resize(ref imageBytes, imageBytes.Length - 26);
									ImageBytes = imageBytes;
								}

								ImageBytes = DecompressRLE();
							}

							// Flip Image Vertically, if required
							if(((ImageDescriptor >> 5) & 1) == 0)
							{
								ImageBytes = FlipVertically();
							}

							// Parse each pixel from image index lookup map to palette color
							for(var y = Height - 1; y >= 0; y--)
							{
								for(int x = 0; x < Width; x++)
								{
									// The single stored intensity is used for red, green and blue,
									// with alpha 255.
									Image.SetPixel
									(
										x, y,
										Color.FromArgb
										(
											ImageBytes[y * Width + x],
											ImageBytes[y * Width + x],
											ImageBytes[y * Width + x]
										)
									);
								}
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				// Every parse failure ends here. The object is then left with whatever fields were
				// set so far, and Image may be null.
				Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), this.Path + ": " + ex.Message);
			}
		}
		/// <summary>
		/// Creates a TGA image and save to file - only protects the generation of menu images.
		/// </summary>
		public static void SaveAsMenuImage(Bitmap bitmap, string outputPath)
		{
			// Returns silently, writing no file, unless the bitmap is 324x270 with at most 64
			// colours.
			if(!IsMenuImgAble(bitmap, 324, 270)) return;

			bitmap.Resize(324, 270);

			try
			{
				List<Color> usedPalette = bitmap.GetUsedPalette();

				// This always gives 192 entries when at most 64 colours are used, which matches
				// the header length byte 192. For example, 40 used colours give 152 black entries
				// followed by the 40 colours at indices 152 to 191.
				List<Color> finalPalette = CreateOutputPalette(128, 64, usedPalette);

				using(var writer = new BinaryWriter(File.Open(outputPath, FileMode.Create, FileAccess.Write)))
				{
					// ;Bitmap Menu Header 'Hpt'
					var header = new byte[] {
						0, // [0] ID Lenght = 0, 
						1, // [1] Type: Indexed Color Map
						1, // [2] ImageType: Uncompressed Color-Mapped Image
						0, // [3] Color Map Origin Lo-Start Offset Index
						0, // [4] Color Map Origin Hi-Start Offset Index
						192, // [5] Length Lo
						0, // [6] Length Hi
						24, // [7] Entry Size: 24 bit: B 8, G 8, R 8
						0, // [8] Bitmap X origin Lo
						0, // [9] Bitmap X origin Hi
						0, // [10] Bitmap Y origin Lo
						0, // [11] Bitmap Y origin Hi
						68, // [12] Bitmap Width Lo
						1, // [13] Bitmap Width Hi, 324
						14, // [14] Bitmap Height Lo
						1, // [15] Bitmap Height Hi, 270
						8, // [16] Pixel depth = 8 bits
						40 // [17] Image Descriptor, origin top left of image.
					};
					// Width 68 + 1*256 = 324 and height 14 + 256 = 270. Descriptor 40 (0x28) sets
					// bit 5, meaning top-left origin, so rows are written top to bottom with no
					// flip.
					writer.Write(header);
					writer.Write(finalPalette.ToByteArrayBGR()); // palette data

					// Write image data - palette index of the pixel image
					for(int y = 0; y < bitmap.Height; y++)
					{
						for(int x = 0; x < bitmap.Width; x++)
						{
							Color clr = bitmap.GetPixel(x, y);

							// The index fits a byte only because the palette has 192 entries.
							byte colorIndex = (byte)(finalPalette.FindIndex(clr));

							writer.Write(colorIndex);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), outputPath + ": " + ex.Message);
			}
		}

		/// <summary>
		/// INFO: Some images will have TGA v2 signature that is
		/// directly related with RLE.
		/// </summary>
		public static byte[] GenerateProfileImageByteArray(Bitmap bitmap)
		{
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				using(var writer = new BinaryWriter(memoryStream))
				{
					// The header is fixed at 90x56, 8-bit grey. The caller must pass a bitmap of
					// that size, because the pixel count is not checked against it.
					writer.Write((byte)0x00); // ID Length
					writer.Write((byte)0x00); // Color Map Type
					writer.Write((byte)DataTypes.UncompressedBW.Id); // Image Type

					// Color Map Spec - Set to 0x00 as not used
					writer.Write((short)0x00); // Index of color map
					writer.Write((short)0x00); // how many entries in color map
					writer.Write((byte)0x00);  // Color Map Entry Size

					writer.Write((short)0x00); // X-Origin of Bitmap
					writer.Write((short)0x00); // Y-Origin of Bitmap

					writer.Write((short)90); // WIDTH
					writer.Write((short)56); // HEIGHT

					writer.Write((byte)8); // Bits per pixel
					// Bit 5 is clear, meaning bottom-left origin, so the loop below writes the
					// last row first.
					writer.Write((byte)0x08); // Image Descriptor 0000 1000 bottom left

					for(int y = bitmap.Height - 1; y >= 0; y--)
					{
						for(int x = 0; x < bitmap.Width; x++)
						{
							// Greyscale, no palette - write luminosity of each pixel
							writer.Write(bitmap.GetPixel(x, y).R);
						}
					}

					// Writes V2 Footers
					writer.Write(TGA_VER2_SIGNATURE);

					return memoryStream.ToArray();
				}
			}
			catch(Exception ex)
			{
				Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
			}
			// Null on failure. SaveAsProfileImage then fails when writing it, after the output
			// file has already been created.
			return null;
		}
		public static void SaveAsProfileImage(Bitmap bitmap, string outputPath)
		{
			try
			{
				using(var writer = new BinaryWriter(File.Open(outputPath, FileMode.Create, FileAccess.Write)))
				{
					writer.Write(GenerateProfileImageByteArray(bitmap));
				}
			}
			catch(Exception ex)
			{
				Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), outputPath + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Create an output palette from the used colours of an image. These
		/// colours can be packed into fewer or more entries as required. In
		/// addition, each image may require an explicit alpha channel which
		/// needs to be set.
		/// </summary>
		private static List<Color> CreateOutputPalette(int numEmptyEntries, int paletteAllowance, List<Color> usedColors)
		{
			var finalPalette = new List<Color>();

			// Create Blank Image Palette starts with blank entries
			for(int i = 0; i < (numEmptyEntries + paletteAllowance - usedColors.Count); i++)
			{
				finalPalette.Add(Color.Black);
			}

			// Add used palette after that
			foreach(var usedColor in usedColors)
			{
				finalPalette.Add(usedColor);
			}

			return finalPalette;
		}

		/// <summary>
		/// An image used for menu rendering MUST be 324x270 and must not
		/// have more than 64 colours in its colour palette.
		/// </summary>
		public static bool IsMenuImgAble(Bitmap bitmap, int requiredWidth, int requiredHeight)
		{
			bool hasRequiredSize = bitmap.Width == requiredWidth && bitmap.Height == requiredHeight;
			
			var usedColors = bitmap.GetUsedPalette();
			// The 64-colour limit is fixed here and does not depend on the size arguments.
			bool hasPaletteSize = usedColors.Count <= 64;

			return hasRequiredSize && hasPaletteSize;
		}
	
		private byte[] FlipVertically()
		{
            byte[] temp = new byte[this.Width * this.Height];

            for (int y = this.Height - 1; y >= 0; y--)
            {
                for (int x = 0; x < this.Width; x++)
                {
                    int oldOffset = (y * this.Width) + x;
                    // Row y moves to row Height-1-y. For example, with Height 270, row 0 and row
                    // 269 swap.
                    int newOffset = (((this.Height - 1) - y) * this.Width) + x;
                    temp[newOffset] = ImageBytes[oldOffset];
                }
            }

            return temp;
        }

		private static readonly byte[] TGA_VER2_SIGNATURE = new byte[]{
			0, 0, 0, 0,
			0, 0, 0, 0,
			84, 82, 85, 69,
			86, 73, 83, 73,
			79, 78, 45, 88,
			70, 73, 76, 69,
			46, 0
		};

		private byte[] DecompressRLE()
		{
            byte[] outputByteArray = new byte[this.Width * this.Height];

            // Count for output[] bytearray
            int numBytesTotal = 0;

            for (int i = 0; i < ImageBytes.Length; i++)
			{
                // A header byte of 128 or more starts a run: the next byte repeats (header - 127)
                // times. For example, 0x83 gives 4 copies.
                if (ImageBytes[i] >= 128)
                {
					// For as many times as next is read (+1)
                    short repeatTimes = (short)((ImageBytes[i] - 0x80) + 1);
                    byte paletteAlias = ImageBytes[++i];

                    for (int c = 0; c < repeatTimes; c++)
                        outputByteArray[numBytesTotal++] = paletteAlias;
                }
                else
                {
					// Read Until this number
                    short howManySegments = (short)(ImageBytes[i] + 1);

                    for (int c = 0; c < howManySegments; c++) {
                        // Output is fixed at Width*Height bytes. Data that decodes to more bytes,
                        // or ends mid-packet, throws, and Parse catches it.
                        outputByteArray[numBytesTotal++] = ImageBytes[++i];
					}
                }
            }

            return outputByteArray;
		}
	}
}
