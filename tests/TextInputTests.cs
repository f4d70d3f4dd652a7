/*
 * Drives TextBlock and NumberBlock with simulated SDL input on the shared TestGame. Edit puts a
 * block into the UI, runs a frame, focuses it, runs the test steps and closes the block even when
 * an assertion fails, so later tests don't find it. Type sends one character per frame; Press
 * holds keys for a single frame after an idle pause.
 */
using System;
using JALVOTRO.UI.Control;
using Xunit;

namespace JALVOTRO.Tests
{
	public class TextInputTests
	{
		/// <summary>
		/// SDL keycodes: Backspace, Return, Escape and Delete share their ASCII values.
		/// </summary>
		const int ctrl = SdlEvents.lctrl, shift = SdlEvents.lshift, left = SdlEvents.left, back = 8, enter = 13, escape = 27, delete = 127, home = 0x4000004A, end = 0x4000004D;

		/// <summary>
		/// Types the text one character a frame, as SDL text input.
		/// </summary>
		static void Type(TestGame game, string text)
		{
			foreach (char c in text)
			{
				SdlEvents.Text(game, c.ToString());
				SdlEvents.Frame(game);
			}
		}

		/// <summary>
		/// Presses the keys together for one frame after a pause (edit keys repeat at most every
		/// 0.05 seconds), then lets them go.
		/// </summary>
		static void Press(TestGame game, params int[] keys)
		{
			// Two idle frames let the repeat delay pass, so back-to-back Press calls each count.
			SdlEvents.Frame(game);
			SdlEvents.Frame(game);
			foreach (int key in keys)
				SdlEvents.Key(game, key, true);
			SdlEvents.Frame(game);
			foreach (int key in keys)
				SdlEvents.Key(game, key, false);
			SdlEvents.Frame(game);
		}

		static void Edit<T>(Func<TestGame, T> make, Action<TestGame, T> action) where T : TextBlock
		{
			TestGame.Run(game =>
			{
				T block = make(game);
				game.engine.UI.controls.Transfer(block);
				try
				{
					SdlEvents.Frame(game);
					game.engine.UI.Focus(block);
					action(game, block);
				}
				finally
				{
					// Closed in finally so a failed assertion doesn't leave the block in the
					// shared UI.
					block.Close();
				}
			});
		}

		[Fact]
		public void TextBlockTypesMovesDeletesAndEnds()
		{
			int enters = 0, changes = 0;
			Edit(game => new TextBlock(game.engine.Data.Font_default.Get(game.engine)) { Text = "abc" }, (game, block) =>
			{
				block.OnEnterPressed += () => enters++;
				block.OnTypedTextChange += () => changes++;
				// Focus selects all, so typing replaces it.
				Type(game, "xy");
				// After "xy" the cursor is at the end; Left puts it between x and y, so "z" lands
				// there.
				Press(game, left);
				Type(game, "z");
				Assert.Equal("xzy", block.Text);
				// Backspace removes z, left of the cursor; Delete then removes y, right of it.
				Press(game, back);
				Assert.Equal("xy", block.Text);
				Press(game, delete);
				Assert.Equal("x", block.Text);
				Press(game, home);
				Type(game, "w");
				Assert.Equal("wx", block.Text);
				// Escape brings back "abc", the text held when focus came, and drops focus.
				Press(game, escape);
				Assert.Equal("abc", block.Text);
				Assert.Null(game.engine.UI.Focused);

				game.engine.UI.Focus(block);
				Press(game, end);
				Type(game, "d");
				// Ctrl+A selects "abcd", so "e" replaces all of it.
				Press(game, ctrl, 'a');
				Type(game, "e");
				Assert.Equal("e", block.Text);
				Press(game, enter);
				Assert.Equal(("e", 1, 2), (block.Text, enters, changes));
				Assert.Null(game.engine.UI.Focused);
			});
		}

		[Fact]
		public void TextBlockCopiesCutsAndPastesWithinLimit()
		{
			Edit(game => new TextBlock(game.engine.Data.Font_default.Get(game.engine)) { Text = "hello world", character_limit = 20 }, (game, block) =>
			{
				Press(game, end);
				// Ctrl+Shift+Left from the end selects the last word, "world".
				Press(game, ctrl, shift, left);
				Press(game, ctrl, 'c');
				Press(game, home);
				Press(game, ctrl, 'v');
				Assert.Equal("worldhello world", block.Text);
				// Only what fits under the limit is pasted.
				Press(game, ctrl, 'v');
				// 16 characters under a limit of 20 leave room for 4, so "worl" is pasted.
				Assert.Equal("worldworlhello world", block.Text);
				Press(game, ctrl, 'a');
				Press(game, ctrl, 'x');
				Assert.Equal("", block.Text);
				// The cut put all 20 characters on the clipboard, exactly the limit.
				Press(game, ctrl, 'v');
				Assert.Equal("worldworlhello world", block.Text);

				// Backspace and Delete remove a selection wherever the cursor is.
				game.engine.UI.Focus(null);
				game.engine.UI.Focus(block);
				// Refocusing selects all again, so Backspace clears the text.
				Press(game, back);
				Assert.Equal("", block.Text);
				Type(game, "xy");
				Press(game, shift, home);
				Press(game, delete);
				Assert.Equal("", block.Text);
			});
		}

		[Fact]
		public void NumberBlockEvaluatesAndClamps()
		{
			Edit(game => new NumberBlock(game.engine.Data.Font_default.Get(game.engine)) { Text = "5", use_int = true }, (game, block) =>
			{
				// The letter is refused; digits, operators and brackets are kept.
				Type(game, "2*(3a+4)");
				Assert.Equal("2*(3+4)", block.Text);
				Press(game, enter);
				// Enter evaluates 2 * (3 + 4) = 14.
				Assert.Equal("14", block.Text);
				game.engine.UI.Focus(block);
				block.Text = "7*30";
				game.engine.UI.Focus(null);
				// 7 * 30 = 210 comes back as 100 when focus leaves.
				Assert.Equal("100", block.Text);
			});
		}
	}
}
