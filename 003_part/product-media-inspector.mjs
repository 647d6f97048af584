export function inspectProduct(goodsId) {
  const images = new Set();
  const videos = new Set();
  const add = (list, address) => { if (/^https?:/.test(address || "")) list.add(address); };
  for (const image of document.images) add(images, image.currentSrc || image.src);
  for (const video of document.querySelectorAll("video, video source")) add(videos, video.currentSrc || video.src);
  return { goodsId: goodsId, title: document.title, images: [...images], videos: [...videos] };
}
