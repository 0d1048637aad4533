// Stand-in for the battle-stats app's launcher: opens the Chrome that StartPure found and waits for it.
const { spawnSync } = require("child_process");
const chrome = process.env.CATCH_BATTLE_CHROME;
// An empty path means no Chrome was found: exit 3 makes StartPure show the Chrome-missing dialog.
if (!chrome) {
  console.error("未找到 Google Chrome。");
  process.exit(3);
}
const run = spawnSync(chrome, process.argv.includes("--smoke") ? ["--headless"] : [], { stdio: ["ignore", "inherit", "pipe"] });
if (run.error) {
  console.error("Chrome 无法启动：" + run.error.message);
  process.exit(1);
}
process.stderr.write(run.stderr);
process.exit(run.status === 0 ? 0 : 1);
