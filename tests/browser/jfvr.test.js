// Browser suite: the injected script and the settings page in Debian's chromium, against the
// stand-in host; the npm package iwer stands in for the Meta Quest 3 headset.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { chromium } = require('playwright-core');

const base = 'http://127.0.0.1:8097';
let host;
let browser;

before(async () => {
    const dataDir = fs.mkdtempSync(path.join(os.tmpdir(), 'jfvr-'));
    host = spawn('dotnet', ['bin/Debug/net10.0/Host.dll', '--urls', base, '--datadir', dataDir],
        { cwd: path.join(__dirname, '../../stubs/Host'), stdio: 'inherit' });
    for (let tries = 0; !(await fetch(base + '/JFVR/status').catch(() => null)); tries++) {
        assert.ok(tries < 100, 'the host did not start');
        await new Promise((resolve) => setTimeout(resolve, 300));
    }
    browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-gpu', '--enable-unsafe-swiftshader', '--disable-background-networking',
            '--disable-component-update', '--disable-sync', '--no-first-run']
    });
});

after(async () => {
    await browser?.close();
    host?.kill();
});

test('VR180 shows each eye its half of the video in the headset, and the buttons work after it ends', async () => {
    const page = await browser.newPage();
    await page.addInitScript({ path: require.resolve('iwer/build/iwer.min.js') });
    await page.addInitScript(() => {
        window.headset = new IWER.XRDevice(IWER.metaQuest3);
        headset.installRuntime({ forceInstall: true });
        headset.stereoEnabled = true;
        // Reads the centre of each view as soon as it is drawn: [viewport x, red, green, blue].
        window.seen = [];
        const drawArrays = WebGLRenderingContext.prototype.drawArrays;
        WebGLRenderingContext.prototype.drawArrays = function (...args) {
            drawArrays.apply(this, args);
            const [x, y, width, height] = this.getParameter(this.VIEWPORT);
            const pixel = new Uint8Array(4);
            this.readPixels(x + width / 2, y + height / 2, 1, 1, this.RGBA, this.UNSIGNED_BYTE, pixel);
            seen.push([x, pixel[0], pixel[1], pixel[2]]);
        };
    });
    await page.goto(base + '/web/');
    assert.match(await page.locator('script[defer]').getAttribute('src'), /^\.\.\/JFVR\/jfvr\.js\?v=[0-9a-f]{8}$/);

    await page.getByText('VR180').click();
    await page.waitForFunction(() => seen.length >= 10);
    const [left, right] = await page.evaluate(() => [seen.find((s) => s[0] === 0), seen.find((s) => s[0] > 0)]);
    assert.ok(left[1] > 150 && left[3] < 50, 'left eye sees the red left half: ' + left);
    assert.ok(right[3] > 150 && right[1] < 50, 'right eye sees the blue right half: ' + right);

    await page.evaluate(() => headset.activeSession.end());
    await page.getByText('VR360').click();
    await page.waitForFunction(() => headset.activeSession);
    await page.close();
});

test('without a headset a click says the browser has no immersive VR', async () => {
    const page = await browser.newPage();
    await page.goto(base + '/web/');
    await page.getByText('VR180').click();
    await page.getByText('This browser has no immersive VR.').waitFor();
    await page.close();
});

test('unticking Enabled on the settings page stops the injection', async () => {
    const page = await browser.newPage();
    await page.goto(base + '/web/');
    await page.getByText('Jellyfin Web VR').click();
    await page.waitForFunction(() => document.querySelector('#Enabled')?.checked);
    await page.locator('#Enabled').uncheck();
    await page.getByText('Save').click();
    await page.getByText('Settings saved.').waitFor();
    const html = await (await fetch(base + '/web/index.html')).text();
    assert.ok(!html.includes('jfvr.js?v='), html);
    await page.close();
});
